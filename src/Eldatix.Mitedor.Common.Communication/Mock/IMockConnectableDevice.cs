namespace Eldatix.Mitedor.Common.Communication.Mock
{
    using System.Threading.Tasks;

    /// <summary>
    /// Mock device that is used for emulating physical device for testing protocols.
    /// </summary>
    public interface IMockConnectableDevice
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        MockIdentifier Identifier { get; }

        /// <summary>
        /// Executes the command asynchronous.
        /// </summary>
        /// <returns>Task for device to execute the operation.</returns>
        Task<ReplyStatus> ExecuteCommandAsync();
    }
}
