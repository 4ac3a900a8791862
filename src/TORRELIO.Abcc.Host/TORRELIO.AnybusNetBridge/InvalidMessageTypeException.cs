using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The exception that is reported when the PLC sends a message type that the channel does not receive.
    /// </summary>
    [Serializable()]
    public class InvalidMessageTypeException : Exception
    {
        /// <summary>
        /// Gets the message type received.
        /// </summary>
        public ushort MessageTypeId { get; private set; }

        public InvalidMessageTypeException(string message, ushort messageTypeId) : base(message)
        {
            MessageTypeId = messageTypeId;
        }
    }
}
