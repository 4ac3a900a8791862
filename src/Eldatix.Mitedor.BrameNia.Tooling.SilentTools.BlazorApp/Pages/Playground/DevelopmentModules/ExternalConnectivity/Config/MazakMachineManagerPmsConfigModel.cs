/*
 * Copies a host name between this form model and the stored external connectivity settings for one
 * service. The service's entry is looked up by its Id as a string. FillFromSettings reads HostName
 * only when that entry holds Mazak PMS settings. SaveSettings writes HostName back, creating the
 * specific config when it is null, and then persists the whole settings object. Neither method
 * adds an entry for a service whose Id is not already present.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    using Eldatix.Mitedor.BrameNia.ClientBackend;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;
    using Eldatix.Mitedor.Common;

    public class MazakMachineManagerPmsConfigModel : ConfigModelBase
    {
        public string HostName { get; set; }

        public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
        {
            var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

            // When no entry exists for the Id, HostName keeps whatever value the model already
            // had.
            if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                // A null or differently typed SpecificConfig also leaves HostName unchanged.
                if (serviceConfig.SpecificConfig is MazakMachineManagerPmsSettings mazakMachineManagerPmsSettings)
                {
                    this.HostName = mazakMachineManagerPmsSettings.HostName;
                }
            }
        }

        public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
        {
            var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

            if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            {
                // Only a null config is replaced, so an existing config of another type stays and
                // the type check below skips the assignment.
                serviceConfig.SpecificConfig ??= new MazakMachineManagerPmsSettings();

                if (serviceConfig.SpecificConfig is MazakMachineManagerPmsSettings mazakMachineManagerPmsSettings)
                {
                    mazakMachineManagerPmsSettings.HostName = this.HostName;
                }
            }

            // This runs even when no entry was found, so the settings are then written back
            // unchanged.
            settingsManager.SaveSettings(externalConnectivitySettings);
        }
    }
}
