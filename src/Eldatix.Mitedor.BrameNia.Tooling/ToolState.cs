namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// Contains the possible states of a tool.
/// </summary>
public enum ToolState
{
    /// <summary>
    /// The tool is not initialized. (Default after creating a tool object.)
    /// </summary>
    NotInitialized = 0,

    /// <summary>
    /// The tool is partly initialized.
    /// </summary>
    PartlyInitialized,

    /// <summary>
    /// The tool is initialized.
    /// </summary>
    Initialized,

    /// <summary>
    /// The tool is ready to be used.
    /// </summary>
    Ready,

    /// <summary>
    /// The tool has some kind of error.
    /// </summary>
    Error
}
