using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

/// <summary>
/// Event args for imported configuration.
/// </summary>
public class ConfigurationImportedEventArgs : EventArgs
{
    /// <summary>
    /// Gets and sets the Configuration.
    /// </summary>
    public Config? Configuration { get; set; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="configuration">The imported configuration.</param>
    public ConfigurationImportedEventArgs(Config? configuration)
    {
        this.Configuration = configuration;
    }
}
