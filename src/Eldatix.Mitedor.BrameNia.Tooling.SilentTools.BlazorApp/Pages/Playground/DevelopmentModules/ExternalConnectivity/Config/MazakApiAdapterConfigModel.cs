namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    using System;
    using System.ComponentModel.DataAnnotations;

    using Eldatix.Mitedor.BrameNia.ClientBackend;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
    using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
    using Eldatix.Mitedor.Common;

    public class MazakApiAdapterConfigModel : ConfigModelBase
    {
        /// <summary>
        /// Gets or sets the host name of the connected MazakApiAdapter.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the port that the <see cref="MazakApiAdapter"/> uses.
        /// </summary>
        [Range(1, 65535)]
        public int? Port { get; set; }

        /// <summary>
        /// Gets or sets the user name to use to connect to the <see cref="MazakApiAdapter"/>.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password to use to connect to the <see cref="MazakApiAdapter"/>.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the vendor code to use to connect to the <see cref="MazakApiAdapter"/>.
        /// </summary>
        public string VendorCode { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds between retrieving information.
        /// </summary>
        [Range(250, 10000)]
        public int? PollingInterval { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of retries to connect to the API server.
        /// </summary>
        public int? MaxRetries { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds before time out retrying after a
        /// failed socket call.
        /// </summary>
        public int? Timeout { get; set; }

        /// <summary>
        /// The start address of the macro variables, or <c>null</c> if not set.
        /// </summary>
        public int? MacroVariablesStartAddress { get; set; }

        /// <summary>
        /// Gets or sets the name of the login Mazak heartbeat application.
        /// </summary>
        public string HeartbeatAppName { get; set; }

        /// <summary>
        /// Gets or sets a password used to login the to Mazak API CNC application.
        /// </summary>
        public string HeartbeatAppPassword { get; set; }

        /// <summary>
        /// Gets or sets the interval in ms by when the heartbeat signal is set and reset.
        /// </summary>
        public int? HeartbeatInterval { get; set; }

        public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
        {
            var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

            if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                if (serviceConfig.SpecificConfig is MazakApiSettings mazakApiSetings)
                {
                    this.HostName = mazakApiSetings.SetupInfo?.HostName;
                    this.Port = mazakApiSetings.SetupInfo?.Port;
                    this.VendorCode = mazakApiSetings.SetupInfo?.VendorCode;
                    this.UserName = mazakApiSetings.SetupInfo?.AppName;
                    this.Password = mazakApiSetings.SetupInfo?.AppPassword;
                    this.PollingInterval = mazakApiSetings.PollingInterval;
                    this.MaxRetries = mazakApiSetings.SetupInfo?.MaxRetries;
                    this.Timeout = mazakApiSetings.SetupInfo?.Timeout;
                    this.MacroVariablesStartAddress = mazakApiSetings.MacroVariablesStartAddress;
                    this.HeartbeatAppName = mazakApiSetings.HeartbeatAppName;
                    this.HeartbeatAppPassword = mazakApiSetings.HeartbeatAppPassword;
                    this.HeartbeatInterval = mazakApiSetings.HeartbeatInterval;
                }
            }
        }

        public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
        {
            var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

            if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                serviceConfig.SpecificConfig ??= new MazakApiSettings();

                if (serviceConfig.SpecificConfig is MazakApiSettings mazakApiSetings)
                {
                    mazakApiSetings.SetupInfo ??= new MazakSetupInfo();

                    mazakApiSetings.SetupInfo.HostName = this.HostName;
                    mazakApiSetings.SetupInfo.Port = this.Port;
                    mazakApiSetings.SetupInfo.VendorCode = this.VendorCode;
                    mazakApiSetings.SetupInfo.AppName = this.UserName;
                    mazakApiSetings.SetupInfo.AppPassword = this.Password;
                    mazakApiSetings.PollingInterval = this.PollingInterval;
                    mazakApiSetings.SetupInfo.MaxRetries = this.MaxRetries;
                    mazakApiSetings.SetupInfo.Timeout = this.Timeout;
                    mazakApiSetings.MacroVariablesStartAddress = (short?)this.MacroVariablesStartAddress;
                    mazakApiSetings.HeartbeatAppName = this.HeartbeatAppName;
                    mazakApiSetings.HeartbeatAppPassword = this.HeartbeatAppPassword;
                    mazakApiSetings.HeartbeatInterval = this.HeartbeatInterval;
                }
            }

            settingsManager.SaveSettings(externalConnectivitySettings);
        }
    }
}
