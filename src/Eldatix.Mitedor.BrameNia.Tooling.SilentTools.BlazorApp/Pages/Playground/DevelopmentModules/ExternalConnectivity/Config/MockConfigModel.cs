/*
 * Configuration model for the mock service, which has no settings of its own. Both overrides are
 * empty, so loading leaves the model untouched.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    using Eldatix.Mitedor.BrameNia.ClientBackend;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
    using Eldatix.Mitedor.Common;

    public class MockConfigModel : ConfigModelBase
    {
        public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
        {
        }

        /// <summary>
        /// Unlike the Mazak model, this makes no SaveSettings call, so the stored settings stay as
        /// they are.
        /// </summary>
        public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
        {
        }
    }
}
