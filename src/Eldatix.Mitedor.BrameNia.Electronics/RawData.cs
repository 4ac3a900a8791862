/*
 * Abstract base for raw samples that fixes the relative time at construction and leaves text
 * formatting to subclasses.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public abstract class RawData : IRawData
	{
		public TimeSpan RelativeTime { get; }

		protected RawData(TimeSpan relativeTime)
		{
			RelativeTime = relativeTime;
		}

		/// <summary>
		/// The separator defaults to a semicolon, and samplePeriod may be null.
		/// </summary>
		public abstract string ToRawDataString(TimeSpan? samplePeriod = null, string separator = ";");
	}
}
