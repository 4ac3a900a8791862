using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;
using Eldatix.Mitedor.Common;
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
            CreateApp(args).Run();
        }

        /// <summary>
        /// Builds the host with the app's services and endpoints; <paramref name="configureServices"/> runs after the
        /// program's own registrations. The storage folder is the setting StoragePath (default: the user's local
        /// application data, as the window has it).
        /// </summary>
        public static WebApplication CreateApp(string[] args, Action<IServiceCollection>? configureServices = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
            // Serves the framework's and the component library's static assets (_framework/blazor.server.js, _content/…) from the build output.
            builder.WebHost.UseStaticWebAssets();
            var services = builder.Services;
            services.AddSingleton<IStoragePathProvider>(new MockStoragePathProvider(builder.Configuration["StoragePath"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SensorizedTools")));

            AppConfigurator.AddBlazorAppServices(services);

            services.AddSingleton<NavigationControl>();
            // The setting ToolStandIn (a device name) adds the stand-in tool of stubs/ToolStandIn to the serial devices.
            if (builder.Configuration["ToolStandIn"] is { Length: > 0 } toolStandIn)
                services.AddSingleton<IDeviceWatcherProvider>(new ToolStandIn.ToolStandInDeviceWatcherProvider(toolStandIn, builder.Configuration["ToolStandInForceFile"]));
            else
                services.AddSingleton<IDeviceWatcherProvider, SerialDeviceWatcherProvider>();
            services.AddSingleton<ISystemInfoService, MockSystemInfoService>();
            services.AddSingleton<ISessionService, SessionService>();
            services.AddScoped<IExportFileProvider, BrowserExportFileProvider>();
            services.AddScoped<IImportFileProvider, BrowserImportFileProvider>();
            services.AddSingleton<PendingRecordingInputService>();
            services.AddSingleton<NavigationFromCode>();
            services.AddSingleton<IAppRestartService, ServerAppRestartService>();
            services.AddSingleton<IWindowManager, BrowserWindowManager>();

            // The culture of a server: each browser's culture comes through CultureController's cookie.
            services.AddSingleton<IAppCulture>(new AppCulture(null) { IsServerContext = true });
            services.AddSingleton(typeof(ILocalizer), typeof(LanguageResource<Resource>));
            services.AddSingleton<IFindMarkdown, FindMarkdown>();

            services.AddRazorPages();
            services.AddServerSideBlazor();
            services.AddControllers();

            AppConfigurator.ConfigureAppSettings(services, builder.Configuration);
            configureServices?.Invoke(services);
            var app = builder.Build();
            AppConfigurator.ConfigureSettings(app.Services);
            AppConfigurator.LoadRequiredServices(app.Services);

            app.MapStaticAssets();
            // The pages load the app's own scripts from _content/<assembly>/, as they would from a component library.
            app.UseStaticFiles(new StaticFileOptions { RequestPath = "/_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp", FileProvider = app.Environment.WebRootFileProvider });
            app.UseRequestLocalization();
            app.UseRouting();
            app.MapBlazorHub();
            app.MapControllers();
            app.MapFallbackToPage("/_Host");
            return app;
        }
    }
}
