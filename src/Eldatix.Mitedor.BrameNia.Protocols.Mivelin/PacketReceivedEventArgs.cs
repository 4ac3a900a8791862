/*
 * Carries a received Packet to event handlers; the constructor stores the reference as given.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PacketReceivedEventArgs : EventArgs
    {
        public Packet Packet { get; }

        public PacketReceivedEventArgs(Packet packet)
        {
            Packet = packet;
        }
    }
}
