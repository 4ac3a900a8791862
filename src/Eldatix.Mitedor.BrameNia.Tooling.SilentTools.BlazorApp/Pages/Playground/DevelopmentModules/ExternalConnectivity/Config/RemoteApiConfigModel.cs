/*
 * Edits the base address and polling interval of one remote API service, held in the stored
 * ExternalConnectivitySettings under the service Id as a string. The interval is kept in whole
 * milliseconds here and as a TimeSpan in the settings. Loading stops early when there is no entry
 * or it holds other settings.
 */
#nullable enable

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

using System.ComponentModel.DataAnnotations;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;
using Eldatix.Mitedor.Common;

public class RemoteApiConfigModel : ConfigModelBase
{
    public string? BaseAddress { get; set; } = null;

    /// <summary>
    /// Validation accepts 100 to 120000 milliseconds.
    /// </summary>
    [Range(100, 120000)]
    public int? PollingInterval { get; set; } = null;

    public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
    {
        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        if (!externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var sc)) return;

        if (sc.SpecificConfig is not RemoteApiSettings coroSettings) return;

        BaseAddress = coroSettings.BaseAddress;
        // The fractional part is cut off, so 1500.7 ms becomes 1500; a missing interval stays
        // null.
        PollingInterval = (int?)coroSettings.PollingInterval?.TotalMilliseconds;
    }

    public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
    {
        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

        if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var sc))
        {
            sc.SpecificConfig ??= new RemoteApiSettings();
            if (sc.SpecificConfig is not RemoteApiSettings coroSettings) return;

            coroSettings.BaseAddress = BaseAddress;
            // A null interval is saved as TimeSpan.Zero rather than null.
            coroSettings.PollingInterval = PollingInterval is not null ? TimeSpan.FromMilliseconds(PollingInterval.Value) : TimeSpan.Zero;
        }

        settingsManager.SaveSettings(externalConnectivitySettings);
    }
}
