namespace TORRELIO.AnybusNetBridge.Communication
{
    /// <summary>
    /// Defines the essential elements of a local object that handles commands.
    /// </summary>
    public interface ILocalObject
    {
        /// <summary>
        /// Gets the unique identifier of this object.
        /// </summary>
        byte ObjectId { get; }

        /// <summary>
        /// Processes a command received for this object.
        /// </summary>
        /// <param name="command">The command message received.</param>
        /// <returns>The response message to the command.</returns>
        CommandMessage OnCommandReceived(CommandMessage command);
    }
}
