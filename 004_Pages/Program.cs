using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Logging.Console;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// The program's start: the Blazor Server host, with the registrations that MainWindow.InitializeBlazor (WpfAppRunner)
    /// makes for the WPF window, and the server-context classes where the WPF ones can't run.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Log.AddLogWriter(new ConsoleLogWriter(LogLevel.Information));
            var builder = WebApplication.CreateBuilder(args);
            // Serves the framework's and the component library's static assets (_framework/blazor.server.js, _content/…) from the build output.
            builder.WebHost.UseStaticWebAssets();
            var services = builder.Services;

            AppConfigurator.AddBlazorAppServices(services);

            services.AddSingleton<NavigationControl>();
            services.AddSingleton<NavigationFromCode>();

            // The culture of a server: each browser's culture comes through CultureController's cookie.
            services.AddSingleton<IAppCulture>(new AppCulture(null) { IsServerContext = true });
            services.AddSingleton(typeof(ILocalizer), typeof(LanguageResource<Resource>));
            services.AddSingleton<IFindMarkdown, FindMarkdown>();

            services.AddRazorPages();
            services.AddServerSideBlazor();
            services.AddControllers();

            AppConfigurator.ConfigureAppSettings(services, builder.Configuration);
            var app = builder.Build();
            AppConfigurator.ConfigureSettings(app.Services);
            AppConfigurator.LoadRequiredServices(app.Services);

            app.MapStaticAssets();
            app.UseRouting();
            app.MapBlazorHub();
            app.MapControllers();
            app.MapFallbackToPage("/_Host");
            app.Run();
        }
    }
}
