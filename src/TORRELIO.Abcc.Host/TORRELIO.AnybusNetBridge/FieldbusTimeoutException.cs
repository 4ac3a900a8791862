using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The exception that is thrown when the PLC does not complete a message handshake in time.
    /// </summary>
    [Serializable()]
    public class FieldbusTimeoutException : TimeoutException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldbusTimeoutException"/> class with a specified error message.
        /// </summary>
        public FieldbusTimeoutException(string message) : base(message)
        { }
    }
}
