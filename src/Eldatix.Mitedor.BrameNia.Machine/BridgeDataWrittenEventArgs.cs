/*
 * Wraps a byte array as event data and rejects null, so every handler can read Data without a null
 * check.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Machine
{
	public class BridgeDataWrittenEventArgs : EventArgs
	{
		readonly public byte[] Data;

		public BridgeDataWrittenEventArgs(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}

			Data = data;
		}
	}
}
