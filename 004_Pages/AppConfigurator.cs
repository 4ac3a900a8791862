using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// Registers and starts the services of the Blazor app, for every host that runs it (the WPF window of
    /// WpfAppRunner and the Blazor Server host of <see cref="Program"/>). Each host adds the few services that
    /// depend on it (storage paths, file dialogs, device watchers, culture) itself.
    /// </summary>
    public static class AppConfigurator
    {
        /// <summary>Adds the services that the pages, components and controllers inject.</summary>
        public static void AddBlazorAppServices(IServiceCollection services)
        {
            services.AddLocalization();
            services.AddSingleton<IStatusManager, StatusManager>();
        }

        /// <summary>Binds the options that the services read to their sections of the app settings.</summary>
        public static void ConfigureAppSettings(IServiceCollection services, IConfiguration config)
        {
            services.Configure<BackendConfig>(config.GetSection(nameof(BackendConfig)));
            services.Configure<LicenseManagerOptions>(config.GetSection(LicenseManagerOptions.LicenseManager));
            services.Configure<MazakApiAdapterOptions>(config.GetSection(MazakApiAdapterOptions.MazakApiAdapter));
        }

        /// <summary>Applies the stored settings to the services once the provider is built.</summary>
        public static void ConfigureSettings(IServiceProvider serviceProvider)
        {
        }

        /// <summary>Creates the services that must run from the start, before any page asks for them.</summary>
        public static void LoadRequiredServices(IServiceProvider serviceProvider)
        {
            serviceProvider.GetRequiredService<IStatusManager>();
        }
    }
}
