namespace TORRELIO.AnybusNetBridge.Properties
{
    /// <summary>
    /// The strings of the AnybusNetBridge: the names of the ADIs it creates, their format strings and its messages.
    /// </summary>
    internal static class Resources
    {
        /// <summary>{0}: the assembly version; {1}: the receive and {2}: the transmit process data size in bytes.</summary>
        internal const string ConfigurationIdTemplateForDataStreamer = "TORRELIO DataStreamer {0}; receive process data {1} bytes; transmit process data {2} bytes";

        internal const string AdiName_DataStreamer_Data_PlcToIt = "Data PLC to IT";
        internal const string AdiName_DataStreamer_Data_ItToPlc = "Data IT to PLC";

        internal const string AdiName_AliveCounter_ItToPlc = "Alive counter IT to PLC";
        internal const string AdiName_AliveCounter_PlcToIt = "Alive counter PLC to IT";

        internal const string AdiName_Handshake_ItToPlc_ToPlc = "Handshake IT to PLC, messages to PLC";
        internal const string AdiName_Handshake_ItToPlc_ToIt = "Handshake IT to PLC, messages to IT";
        internal const string AdiName_Handshake_PlcToIt_ToPlc = "Handshake PLC to IT, messages to PLC";
        internal const string AdiName_Handshake_PlcToIt_ToIt = "Handshake PLC to IT, messages to IT";
        internal const string AdiName_MessageTypeId_ToPlc = "Message type ID to PLC";
        internal const string AdiName_MessageTypeId_ToIt = "Message type ID to IT";
        internal const string AdiName_MessageContent_ToPlc = "Message content to PLC";
        internal const string AdiName_MessageContent_ToIt = "Message content to IT";

        /// <summary>{0}: the ADI name; {1}: the channel name.</summary>
        internal const string AdiName_ChannelName_Format = "{0} ({1})";

        /// <summary>{0}: the handshake value received.</summary>
        internal const string InvalidHandshakeReceived_ItToPlc = "Invalid handshake value {0} received from the PLC for messages to the PLC.";
        internal const string InvalidHandshakeReceived_PlcToIt = "Invalid handshake value {0} received from the PLC for messages to IT.";

        /// <summary>{0}: the message type ID received.</summary>
        internal const string InvalidMessageTypeIdReceived = "Invalid message type ID {0} received from the PLC.";
    }
}
