using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The exception that is thrown when communication with the bridge fails.
    /// </summary>
    [Serializable()]
    public class BridgeCommunicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeCommunicationException"/> class.
        /// </summary>
        public BridgeCommunicationException()
		{ }

        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeCommunicationException"/> class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public BridgeCommunicationException(string message) : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeCommunicationException"/> class
        /// with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception,
        /// or null reference if no inner exception is specified.</param>
        public BridgeCommunicationException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
