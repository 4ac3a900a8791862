namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    /// <summary>
    /// The acknowledgement written for a machine action: None clears it.
    /// </summary>
    internal enum ActionRequestHandling
    {
        None = 0
    }

    /// <summary>
    /// Action types of an action channel: Void is the idle channel.
    /// </summary>
    internal enum Actions
    {
        Void = 0
    }
}
