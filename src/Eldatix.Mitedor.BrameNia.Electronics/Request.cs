/*
 * Mutable record of one outgoing request: its id, target address, send time and sent bytes, the
 * sending node, a SemaphoreSlim named Waiter, and the response once one is received.
 */
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public class Request
	{
		public ushort Id { get; set; }
		public ushort RemoteAddress { get; set; }
		public DateTime SentTime { get; set; }
		public SemaphoreSlim Waiter { get; set; }
		public Response ReceivedResponse { get; set; }
		public byte[] SentData { get; set; }
		public NetworkNode Sender { get; set; }
	}
}
