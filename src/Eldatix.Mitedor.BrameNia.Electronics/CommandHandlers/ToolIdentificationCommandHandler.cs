/*
 * Reads and writes a tool's ID and name on a sensor module. Requests go out through
 * ISensorModule.SendRequestAsync with the command byte and a payload. Replies come back through
 * HandleToolIdentificationResponse, which decodes the string and request ID and passes them to the
 * module. Outgoing strings are UTF-8 bytes with a zero byte added, and incoming strings have
 * trailing NUL characters trimmed. Set commands resolve through the module's confirmation
 * handling.
 */
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers
{
    static class ToolIdentificationCommandHandler
    {
        internal static Task<ValueResponse<string>> GetToolIdAsync(ISensorModule baseSensorModule)
        {
            return baseSensorModule.SendRequestAsync<string>((byte)ToolIdentificationCommand.GetToolId, Array.Empty<byte>());
        }

        internal static Task<ValueResponse<int>> SetToolIdAsync(ISensorModule baseSensorModule, string toolId)
        {
            // The UTF-8 bytes get a (byte)0 added before sending. No empty check is made here,
            // unlike SetToolNameAsync.
            return baseSensorModule.SendRequestAsync<int>((byte)ToolIdentificationCommand.SetToolId, Encoding.UTF8.GetBytes(toolId).Concat((byte)0));
        }

        internal static Task<ValueResponse<string>> GetToolNameAsync(ISensorModule baseSensorModule)
        {
            return baseSensorModule.SendRequestAsync<string>((byte)ToolIdentificationCommand.GetToolName, Array.Empty<byte>());
        }

        internal static Task<ValueResponse<int>> SetToolNameAsync(ISensorModule baseSensorModule, string name)
        {
            // A null or empty name returns a failed response at once, and nothing is sent to the
            // module.
            if (string.IsNullOrEmpty(name))
                return Task.FromResult(new ValueResponse<int> { IsSuccessful = false, ErrorDescription = $"Name cannot be null or empty." });

            byte[] byteArr = Encoding.UTF8.GetBytes(name).Concat((byte)0);
            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, "Write tool name bytes: {0}", byteArr.ToOutputString());

            return baseSensorModule.SendRequestAsync<int>((byte)ToolIdentificationCommand.SetToolName, byteArr);
        }
        internal static void HandleToolIdentificationResponse(Packet packet, byte command, BinaryReader binaryReader, ISensorModule baseSensorModule)
        {
            UInt16 requestID;
            const int index = 0;
            switch ((ToolIdentificationCommand)command)
            {
                case ToolIdentificationCommand.GetToolId:
                    // The ID length is the payload length minus four bytes for the command and
                    // request ID. For example, a 14-byte payload gives 10 ID bytes. The request ID
                    // is read after them.
                    byte[] toolIdByteArr = binaryReader.ReadBytes(packet.Data.Length - 4); //Minus command and request ID
                    string toolId = Encoding.UTF8.GetString(toolIdByteArr, 0, toolIdByteArr.Length).TrimEnd('\0');
                    
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "{0}: Read new tool ID from Sensor module {0}: {1}", baseSensorModule.NetworkAddress, toolId);

                    requestID = binaryReader.ReadUInt16();

                    baseSensorModule.HandleResponse(packet, requestID, toolId, index);
                    break;

                case ToolIdentificationCommand.SetToolId:
                    baseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                    return;

                case ToolIdentificationCommand.GetToolName:
                    // A fixed 52 bytes are read: a 50-byte name field followed by the 2-byte
                    // request ID. The packet's own length is not used for this command.
                    byte[] getToolNameByteArr = binaryReader.ReadBytes(52); //2 bytes command and request ID and 50 bytes tool name, DataLength is wrong in packet from FW
                    
                    if (Log.CheckLogLevel(LogLevel.Trace))
                        Log.Write(LogLevel.Trace, "Get tool name bytes: {0}", getToolNameByteArr.ToOutputString());

                    // Only the first 50 bytes are decoded. Padding NULs are trimmed, so a short
                    // name comes out without them.
                    string toolName = Encoding.UTF8.GetString(getToolNameByteArr, 0, getToolNameByteArr.Length -2 ).TrimEnd('\0');
                    
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "{0}: Read new tool name from Sensor module {0}: {1}", baseSensorModule.NetworkAddress, toolName);
                    // The request ID is taken from the last two bytes of the block already read,
                    // not from a further read of the stream.
                    requestID = BitConverter.ToUInt16(getToolNameByteArr, getToolNameByteArr.Length - 2);

                    baseSensorModule.HandleResponse(packet, requestID, toolName, index);
                    break;

                case ToolIdentificationCommand.SetToolName:
                    baseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                    return;

                default:
                    break;
            }
        }
    }
}
