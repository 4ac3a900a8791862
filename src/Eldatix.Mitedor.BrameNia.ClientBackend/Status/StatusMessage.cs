namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public readonly struct StatusMessage(string message, params object[] arguments)
{
    public static StatusMessage Empty { get; } = new StatusMessage(null);

    /// <summary>
    /// Value as string (for localization)
    /// </summary>
    public string Message { get; } = message ?? string.Empty;

    /// <summary>
    /// An array of any values that is being injected in the status item messages
    /// </summary>
    public object[] Arguments { get; } = arguments ?? [];
}
