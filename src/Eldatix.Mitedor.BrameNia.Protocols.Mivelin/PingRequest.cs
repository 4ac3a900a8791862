using System.Threading;
using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    /// <summary>
    /// Keeps the state related to a single Ping request.
    /// Used internally to keep track of when the request was sent and to wait for the response.
    /// </summary>
    public class PingRequest
    {
        public ushort Id { get; set; }

        public ushort RemoteAddress { get; set; }

        public DateTime SentTime { get; set; }

        public SemaphoreSlim Waiter { get; set; }

        public PingResponse ReceivedResponse { get; set; }

        public byte[] SentData { get; set; }

        public NetworkNode Sender { get; set; }
    }
}
