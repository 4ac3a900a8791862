using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The exception that is reported when the PLC writes a value that the message handshake does not allow.
    /// </summary>
    [Serializable()]
    public class InvalidHandshakeValueException : Exception
    {
        /// <summary>
        /// Gets the handshake value received.
        /// </summary>
        public byte HandshakeValue { get; private set; }

        public InvalidHandshakeValueException(string message, byte handshakeValue) : base(message)
        {
            HandshakeValue = handshakeValue;
        }
    }
}
