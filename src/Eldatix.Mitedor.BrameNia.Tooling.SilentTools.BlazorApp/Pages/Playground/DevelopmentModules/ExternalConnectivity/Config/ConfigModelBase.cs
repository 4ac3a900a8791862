using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

/// <summary>
/// Base class for external connectivity configuration models.
/// </summary>
public abstract class ConfigModelBase : IConfigModel
{
    protected ConfigModelBase()
    {
    }

    /// <summary>
    /// Gets or sets the name of the service.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the service is enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether auto-start is enabled.
    /// </summary>
    public bool IsAutoConnectEnabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the service is included in the watchdog.
    /// </summary>
    public bool IsIncludedInWatchdog { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the service is included in the recording.
    /// </summary>
    public bool IsRecordingEnabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the event is enabled.
    /// </summary>
    public Dictionary<string, bool> EnabledFunctions { get; set; } = [];

    /// <summary>
    /// Gets or sets a value indicating which functions (send events) are included in the recording.
    /// </summary>
    public Dictionary<string, bool> EnabledRecordings { get; set; } = [];

    /// <summary>
    /// Gets or sets minimum period between each send data update
    /// </summary>
    public Dictionary<string, TimeSpan> SendDataMinimumPeriodBetweenUpdates { get; set; } = [];

    public abstract void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService);

    public abstract void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider);
}
