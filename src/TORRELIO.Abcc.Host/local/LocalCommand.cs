using System;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;

namespace TORRELIO.Abcc.Host.local
{
    /// <summary>
    /// This class represents a local ADI command, which may be called by the fieldbus Host during normal operations.
    /// Commands are always invoked in response to the remote adapter's forwarding of command messages to the local 
    /// command object that created the command, although contrary to other components in the system, command instances 
    /// are immutable, but instead the object that created the command has a CreateNewInstance method.
    /// 
    /// This design decision was made in favor of commands since they may have either differing or no input and return values, 
    /// which are not easily represented in a common base class, whereas the other local components have standardized input and 
    /// return values due to their nature, so there a common base class would be feasible. 
    /// </summary>
    public class LocalCommand
    {
        private readonly byte id;
        private readonly Func<Message, Message> receivedCommandHandler;

        /// <summary>
        /// Constructor is private since instance creation needs to be done from inside this type.
        /// </summary>
        /// <param name="id">The id</param>
        /// <param name="receivedCommandHandler">The received command handler.</param>
        /// <exception cref="ArgumentNullException">Thrown if the <paramref name="receivedCommandHandler"/> parameter is <c>null</c>.</exception>
        private LocalCommand(byte id, Func<Message, Message> receivedCommandHandler)
        {
            if (receivedCommandHandler == null)
                throw new ArgumentNullException(nameof(receivedCommandHandler));
            this.receivedCommandHandler = receivedCommandHandler;
            this.id = id;
        }

        public byte Id => id;

        /// <summary>
        /// Gets the function that shall be called upon receiving the command.
        /// </summary>
        public Func<Message, Message> CommandFunction => receivedCommandHandler;

        /// <summary>
        /// Creates a new command instance that may be used to call the application.
        /// </summary>
        /// <param name="id">The command ID.</param>
        /// <param name="receivedCommandHandler">The received command handler function.</param>
        public static LocalCommand NewInstance(
            byte id,
            Func<Message, Message> receivedCommandHandler)
        {
            if (receivedCommandHandler == null)
                throw new ArgumentNullException(nameof(receivedCommandHandler));
            return new LocalCommand(id, receivedCommandHandler);
        }
    }
}
