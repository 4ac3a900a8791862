/*
 * Adds simulated signal-strength settings in dBm to MockIdentifier. The two-argument constructor
 * supplies a range of -90 to -60 dBm, a maximum change of 3, an in-range threshold of -87 dBm and
 * a one-second update interval. Both constructors call base(id, name), so the base timing values
 * always start at MockIdentifier's defaults.
 */
using System;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockRadioIdentifier : MockIdentifier
    {
        public int MinimumDbm { get; set; }
        public int MaximumDbm { get; set; }
        /// <summary>
        /// Nullable, but both constructors set a value; it becomes null only through a later
        /// assignment.
        /// </summary>
        public int? DbmMaximumChange { get; set; }
        public int InRangeDbmThreshold { get; set; }
        public TimeSpan UpdateSignalStrengthTimerInterval { get; set; }

        public MockRadioIdentifier(string id, string name) : this(id, name, -90, -60, 3, -87, TimeSpan.FromSeconds(1))
        {
        }

        public MockRadioIdentifier(string id, string name, int minimumDbm, int maximumDbm, int dbmMaximumChange, int inRangeDbmThreshold, TimeSpan updateSignalStrengthTimerInterval) : base(id, name)
        {
            MinimumDbm = minimumDbm;
            MaximumDbm = maximumDbm;
            DbmMaximumChange = dbmMaximumChange;
            InRangeDbmThreshold = inRangeDbmThreshold;
            UpdateSignalStrengthTimerInterval = updateSignalStrengthTimerInterval;
        }
    }
}
