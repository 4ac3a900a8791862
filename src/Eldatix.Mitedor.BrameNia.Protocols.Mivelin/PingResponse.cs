/*
 * Holds the result of one ping: the request sent, the reply packet, its arrival time, the
 * round-trip time and whether it timed out.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PingResponse
    {
        public PingRequest SentRequest { get; set; }

        public TimeSpan ResponseTime { get; set; }

        public DateTime ReceivedTime { get; set; }

        public bool IsTimeout { get; set; }

        public Packet ReceivedPacket { get; set; }
    }
}
