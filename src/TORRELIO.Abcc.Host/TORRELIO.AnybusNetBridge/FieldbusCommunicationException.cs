using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The exception that is thrown when the fieldbus module answers a request with an error.
    /// </summary>
    [Serializable()]
    public class FieldbusCommunicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldbusCommunicationException"/> class
        /// with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        public FieldbusCommunicationException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
