/*
 * Packet type codes backed by a byte, so each member maps to one byte value; obsolete members only
 * raise compiler warnings, because none sets the error flag to true.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public enum PacketType : byte
    {
        /// <summary>
        /// Zero is also the value of an uninitialized PacketType field.
        /// </summary>
        Unused = 0x00,
        AddressRequest = 0x01,          // HostToDevice
        AddressResponse = 0x02,         // DeviceToHost
        [Obsolete("Currently not in use, and will not be supported anymore.")]
        AddressNotify = 0x03,           // HostToDevice
        [Obsolete("Will not be supported anymore.")]
        DeviceInformationRequest = 0x04,        // HostToDevice
        [Obsolete("Will not be supported anymore.")]
        DeviceInformationResponse = 0x05,       // DeviceToHost
        [Obsolete("Currently not in use, and will not be supported anymore.", false)]
        Acknowledgement = 0x06,
        [Obsolete("Use PingRequest / PingResponse for new designs.", false)]
        Ping = 0x07,
        ApplicationData = 0x08,
        NetworkError = 0x09,

        ConnectedDevicesRequest = 0x0A,
        ConnectedDevicesResponse = 0x0B,

        /// <summary>
        /// These two codes sit at 0xA6 and 0xA7, outside the sequential 0x00 to 0x0B range.
        /// </summary>
        PingRequest = 0xA6,     // Replaces Ping (0x07) PacketType
        PingResponse = 0xA7,    // Replaces Ping (0x07) PacketType
    }
}
