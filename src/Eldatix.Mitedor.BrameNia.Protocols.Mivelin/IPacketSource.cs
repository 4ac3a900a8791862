/*
 * Declares the event through which a packet source reports received packets.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public interface IPacketSource
    {
        event EventHandler<PacketReceivedEventArgs> PacketReceived;
    }
}
