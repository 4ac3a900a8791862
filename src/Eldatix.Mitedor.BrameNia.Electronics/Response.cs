/*
 * Holds the outcome of a request: a link back to that request, timing, timeout and error details,
 * the received packet and a success flag. The setters are internal, so only this assembly fills
 * them in.
 */
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public class Response
	{
		public Request SentRequest { get; internal set; }
		public TimeSpan ResponseTime { get; internal set; }
		public DateTime ReceivedTime { get; internal set; }
		public bool IsTimeout { get; internal set; }
		public int Error { get; internal set; }
		public string ErrorDescription { get; internal set; }
		public Packet ReceivedPacket { get; internal set; }

		public bool IsSuccessful { get; internal set; }
	}
}
