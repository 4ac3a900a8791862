using Microsoft.AspNetCore.Builder;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Bobben;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.Licensing.Online;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Group;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.NavMenu;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    /// <summary>
    /// Registers and starts the services of the Blazor app, for every host that runs it (the WPF window of
    /// WpfAppRunner and the Blazor Server host of <see cref="Program"/>). Each host adds the few services that
    /// depend on it (storage paths, system information, file dialogs, device watchers, windows, culture) itself.
    /// </summary>
    public static class AppConfigurator
    {
        /// <summary>Adds the services that the pages, components and controllers inject, and those they are made of.</summary>
        public static void AddBlazorAppServices(IServiceCollection services)
        {
            services.AddLocalization();

            // Settings, status and notifications: besides the global notifications, those one client asks for (keyed
            // "Scoped"; each client's layout shows those with its ClientScope's id); a status view per client
            services.AddSingleton<ISettingsManager, SettingsManager>();
            services.AddSingleton<IStatusManager, StatusManager>();
            services.AddScoped<IScopedStatusManager, ScopedStatusManager>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddKeyedSingleton<INotificationService, NotificationService>("Scoped");
            services.AddScoped<ClientScope>();
            services.AddSingleton<ILicenseService, LicenseService>();

            // Tools: the backends of each tool family, found by the provider through their interfaces
            services.AddSingleton<ICurrentToolService, CurrentToolService>();
            services.AddSingleton<IToolInformationDatabaseService, ToolInformationDatabaseService>();
            services.AddSingleton<MachineChannelToolService>();
            services.AddSingleton<ISilentToolsBackend, SilentToolsBackend>();
            services.AddSingleton<IJalvonoBackend, JalvonoBackend>();
            services.AddSingleton<IBobbenBackend, BobbenBackend>();
            services.AddSingleton<IBrameNiaBackendProvider, BrameNiaBackendProvider>();

            // Recordings and their metadata
            services.AddSingleton<IRecordPreviewGenerator, RecordingPreviewGenerator>();
            services.AddSingleton<IRecordDatabase, RecordingIndexDatabaseHandler>();
            services.AddSingleton<ProcessMetadataService>();
            services.AddSingleton<IDataModelRecorderService, DataModelRecorderService>();
            services.AddSingleton<ExternalServiceRecorderService>();
            services.AddSingleton<IRecordingGroupRepository, MockRecordingGroupRepository>();

            // Machines and other external services
            services.AddSingleton<IExternalConnectivity, ExternalConnectivityService>();
            services.AddSingleton<IReceiveAction, ReceiveActionService>();
            services.AddSingleton<IReceiveDataStream, ReceiveDataStreamService>();
            services.AddSingleton<IReceiveStatus, ReceiveStatusService>();
            services.AddSingleton<IReceiveToolIndex, ReceiveToolIndexService>();
            services.AddSingleton<IReceiveMachineInformation, ReceiveMachineInformationService>();
            services.AddSingleton<ISendStatus, SendStatusService>();
            services.AddSingleton<ISendEvent, SendEventService>();
            services.AddSingleton<ISendDataStream, SendDataStreamService>();
            services.AddSingleton<ISendControl, SendControlService>();
            services.AddSingleton<IMonitorSettingsService, MonitorSettingsService>();
            services.AddSingleton<IMachineService, MachineService>();
            services.AddSingleton<IConfigurationImportService, ConfigurationImportService>();
            services.AddScoped<Cpc2ConfigurationService>();

            // The app's own services
            services.AddSingleton<AppState>();
            services.AddSingleton<IActivePageProvider, ActivePageProvider>();
            services.AddSingleton<NewsFeedDataSource>();
            services.AddSingleton<AudibleAlarmService>();
            services.AddSingleton<FftRecorderService>();
            services.AddScoped<ConfigurationExportImport>();
            services.AddScoped<LiveDataJSHandler>();

            // Tool status check, reports and the live reference
            services.AddSingleton<ToolCheckModule>();
            services.AddSingleton<ReferenceCutProcessor>();
            services.AddScoped<ILiveReferenceDataService, LiveReferenceDataService>();

            // Azure data storage (playground): off unless the cut-file sync settings enable it
            services.AddSingleton<AzureAuthenticationService>();
            services.AddSingleton<IAuditLogCosmosService, AuditLogCosmosService>();
            services.AddSingleton<IAuditService, AuditService>();
            services.AddSingleton<ICosmosDbService, CosmosDbService>();
            services.AddSingleton<IAzureBlobStorageService, AzureBlobStorageService>();
            services.AddSingleton<IRecordingOrchestrator, RecordingOrchestrator>();
            services.AddScoped<ConflictManagementService>();
        }

        /// <summary>Binds the options that the services read to their sections of the app settings.</summary>
        public static void ConfigureAppSettings(IServiceCollection services, IConfiguration config)
        {
            var backendConfig = config.GetSection(nameof(BackendConfig));
            services.Configure<BackendConfig>(nameof(SilentToolsBackend), backendConfig.GetSection(nameof(SilentToolsBackend)));
            services.Configure<BackendConfig>(nameof(JalvonoBackend), backendConfig.GetSection(nameof(JalvonoBackend)));
            services.Configure<BackendConfig>(nameof(BobbenBackend), backendConfig.GetSection(nameof(BobbenBackend)));
            services.Configure<LicenseManagerOptions>(config.GetSection(LicenseManagerOptions.LicenseManager));
            // The online licence manager's login and licence servers: its defaults name the maker's, the settings name others.
            if (config["OnlineLicenseManager:LoginServerAddress"] is { } loginServerAddress)
            {
                OnlineLicenseManagerDefaults.TestLoginServerAddress = OnlineLicenseManagerDefaults.ProductionLoginServerAddress = loginServerAddress;
            }
            if (config["OnlineLicenseManager:LicenseServerAddress"] is { } licenseServerAddress)
            {
                OnlineLicenseManagerDefaults.TestLicenseServerAddress = OnlineLicenseManagerDefaults.ProductionLicenseServerAddress = licenseServerAddress;
            }
            services.Configure<MazakApiAdapterOptions>(config.GetSection(MazakApiAdapterOptions.MazakApiAdapter));
            services.Configure<RequestLocalizationOptions>(options =>
            {
                var cultures = config.GetSection("SupportedCultures").Get<string[]>() ?? ["en-US"];
                options.SetDefaultCulture(cultures[0]).AddSupportedCultures(cultures).AddSupportedUICultures(cultures);
            });
        }

        /// <summary>Applies the stored settings to the services once the provider is built.</summary>
        public static void ConfigureSettings(IServiceProvider serviceProvider)
        {
            var userPreferences = serviceProvider.GetRequiredService<ISettingsManager>().GetSettings<UserPreferences>();
            UnitHelper.CurrentLengthUnit = userPreferences.LengthUnit;
            UnitHelper.CurrentTemperatureUnit = userPreferences.TemperatureUnit;
        }

        /// <summary>Creates the services that must run from the start, before any page asks for them.</summary>
        public static void LoadRequiredServices(IServiceProvider serviceProvider)
        {
            serviceProvider.GetRequiredService<IStatusManager>();
            serviceProvider.GetRequiredService<ILicenseService>();
            serviceProvider.GetRequiredService<IExternalConnectivity>();
            serviceProvider.GetRequiredService<IMachineService>();
            serviceProvider.GetRequiredService<ISendStatus>();
            serviceProvider.GetRequiredService<ISendEvent>();
            serviceProvider.GetRequiredService<ISendDataStream>();
            serviceProvider.GetRequiredService<ISendControl>();
            serviceProvider.GetRequiredService<IBrameNiaBackendProvider>();
            serviceProvider.GetRequiredService<AudibleAlarmService>();
        }
    }
}
