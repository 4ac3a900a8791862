namespace TORRELIO.AnybusNetBridge.Communication
{
    /// <summary>
    /// Defines the essential elements of a local instance that handles commands.
    /// </summary>
    public interface ILocalInstance
    {
        /// <summary>
        /// Gets the unique identifier of this instance.
        /// </summary>
        byte InstanceId { get; }

        /// <summary>
        /// Processes a command received for this instance.
        /// </summary>
        /// <param name="command">The command message received.</param>
        /// <returns>The response message to the command.</returns>
        CommandMessage OnCommandReceived(CommandMessage command);
    }
}
