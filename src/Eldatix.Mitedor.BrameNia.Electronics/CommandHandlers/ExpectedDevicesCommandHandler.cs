/*
 * Sends get and set requests for the expected number of connected devices through an ISensorModule
 * and decodes the replies that come back for those commands. The async methods only build a
 * command byte and payload, and the module matches each reply to its pending request.
 * HandleExpectedDevicesResponse is the decoding side: it picks a branch by command byte and hands
 * the value, or the confirmation, back to the module.
 */
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers
{
    static class ExpectedDevicesCommandHandler
    {
        internal static Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync(ISensorModule baseSensorModule)
        {
            return baseSensorModule.SendRequestAsync<byte>((byte)ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices, Array.Empty<byte>());
        }

        internal static Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(ISensorModule baseSensorModule, byte expectedNumberOfConnectedDevices)
        {
            return baseSensorModule.SendRequestAsync<int>((byte)ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices, new byte[] { expectedNumberOfConnectedDevices });
        }

        internal static void HandleExpectedDevicesResponse(Packet packet, byte command, BinaryReader binaryReader, ISensorModule baseSensorModule)
        {
            UInt16 requestID;
            const int index = 0;

            switch ((ExpectedDevicesCommand)command)
            {

                case ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices:
                    // The value byte comes before the UInt16 request ID in the payload, so these
                    // reads must stay in this order.
                    byte expectedNumberOfConnectedDevices = binaryReader.ReadByte();

                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "{0}: Read expected number of connected devices from Sensor module {0}: {1}", baseSensorModule.NetworkAddress, expectedNumberOfConnectedDevices);

                    requestID = binaryReader.ReadUInt16();

                    // Index 0 is passed because this reply carries a single value.
                    baseSensorModule.HandleResponse(packet, requestID, expectedNumberOfConnectedDevices, index);
                    break;

                case ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices:
                    // A set only needs an acknowledgement, so the module's shared confirmation
                    // handling reads the rest. Unknown command bytes match no case and are
                    // ignored.
                    baseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                    break;
            }
        }
    }
}
