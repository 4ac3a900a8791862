/*
 * Holds a three-part firmware version and builds it from exactly three bytes, read in order as
 * major, minor and build.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace TORRELIO.AnybusNetBridge.Communication
{
	public struct FirmwareVersion
	{
		public byte Major { get; set; }
		public byte Minor { get; set; }
		public byte Build { get; set; }


		internal static FirmwareVersion FromBytes(IEnumerable<byte> bytes)
		{
			// Any other length is rejected, so {2, 1, 7} gives 2.1.7 but a four-byte input throws.
			if(bytes.Count() != 3)
			{
				throw new ArgumentException("Unexpected length of input sequence.");
			}

			return new FirmwareVersion() { Major = bytes.ElementAt(0),
			                               Minor = bytes.ElementAt(1),
			                               Build = bytes.ElementAt(2) };
		}
	}
}
