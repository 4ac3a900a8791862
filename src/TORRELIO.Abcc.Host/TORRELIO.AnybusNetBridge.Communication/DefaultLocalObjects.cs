namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.Linq;

    /// <summary>
    /// Standard command message error codes for Anybus NetBridge.
    /// </summary>
    internal static class CommandMessageStandardErrorCode
    {
        /// <summary>
        /// INFORMATION: Used when the whole process data has been copied successfully.
        /// </summary>
        public const byte NoError = 0x0;

        /// <summary>
        /// ERROR: Used when an illegal command has been encountered.
        /// </summary>
        public const byte InvalidMessageFormat = 0x1;

        /// <summary>
        /// ERROR: Used when a datagram to an unsupported object address or instance number is sent from the native interface side.
        /// </summary>
        public const byte UnsupportedObject = 0x2;
        public const byte UnsupportedInstance = 0x3;

        /// <summary>
        /// ERROR: Used when a datagram to an object using an unknown command was sent from the native interface side.
        /// </summary>
        public const byte UnsupportedCommand = 0x4;

        /// <summary>
        /// ERROR: Used when a datagram to an attribute number which is not defined by the destination object is sent from the native interface side.
        /// </summary>
        public const byte UnsupportedAttribute = 0x5;

        /// <summary>
        /// ERROR: Used when a Get Attribute (Command = 1) datagram is sent from the native interface side to an attribute with read access disabled.
        /// </summary>
        public const byte AttributeNotReadable = 0x6;

        /// <summary>
        /// ERROR: Used when a Set Attribute (Command = 2) datagram is sent from the native interface side to an attribute with write access disabled.
        /// </summary>
        public const byte AttributeNotWritable = 0x7;

        /// <summary>
        /// ERROR: Used when the data field in the message header contains more data than expected.
        /// </summary>
        public const byte TooMuchData = 0x8;

        /// <summary>
        /// ERROR: Used when the data field in the message header contains less data than expected.
        /// </summary>
        public const byte NotEnoughData = 0x9;

        /// <summary>
        /// ERROR: Used when the value received in an attribute in a Set Attribute command (Command = 2) was higher than expected.
        /// </summary>
        public const byte ValueTooHigh = 0x0A;

        /// <summary>
        /// ERROR: Used when the value received in an attribute in a Set Attribute command (Command = 2) was lower than expected.
        /// </summary>
        public const byte ValueTooLow = 0x0B;

        /// <summary>
        /// ERROR: Used when a command was sent while the module was in a state where the received command was not allowed.
        /// </summary>
        public const byte InvalidState = 0x0C;

        /// <summary>
        /// ERROR: Used when there is a non-standard error.
        /// </summary>
        public const byte GeneralError = 0xFF;
    }

    /// <summary>
    /// Standard command message commands for Anybus NetBridge.
    /// </summary>
    internal static class CommandMessageStandardCommand
    {
        /// <summary>
        /// Get Attribute.
        /// </summary>
        public const byte GetAttribute = 0x01;

        /// <summary>
        /// Set Attribute.
        /// </summary>
        public const byte SetAttribute = 0x02;
    }
}
