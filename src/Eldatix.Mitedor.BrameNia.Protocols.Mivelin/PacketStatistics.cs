/*
 * Keeps running packet and byte counters that the protocol code raises through internal Increment
 * methods, and publishes them as data sources. The counters are plain properties; their values
 * reach the sources only when UpdateSources adds the current totals as one new sample. Each
 * LastSecond value is a Difference built in the constructor over the matching public source view.
 * So callers increment, then call UpdateSources to publish, and finally Dispose.
 */
using System;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public class PacketStatistics : IDisposable
    {
        /// <summary>
        /// The counters are long and only grow, because every Increment method rejects negative
        /// amounts.
        /// </summary>
        public long BytesReceived { get; private set; }

        public long BytesSent { get; private set; }

        public long PacketsReceived { get; private set; }
        
        public long PacketsSent { get; private set; }
        
        public long PacketsLost { get; private set; }

        public long PacketsSentDiscarded { get; private set; }

        /// <summary>
        /// Protocol code sets this directly; observers of LastPacketReceivedSource see the new
        /// value only after the next UpdateSources.
        /// </summary>
        public DateTime LastPacketReceived { get; internal set; }

        public ISingleDataSource<DateTime> LastPacketReceivedSource => LastPacketReceivedDataSource;
        /// <summary>
        /// The private DataSource is the writable side; the public property above exposes it only
        /// as ISingleDataSource.
        /// </summary>
        private readonly DataSource<DateTime> LastPacketReceivedDataSource = new DataSource<DateTime>();

        public ISingleDataSource<double> BytesReceivedSource => BytesReceivedDataSource;
        private readonly DataSource<double> BytesReceivedDataSource = new DataSource<double>();

        /// <summary>
        /// Assigned once in the constructor; it is null until then and read-only afterwards.
        /// </summary>
        public ISingleDataSource<double> BytesReceivedLastSecond { get; }

        public ISingleDataSource<double> BytesSentSource => BytesSentDataSource;
        private readonly DataSource<double> BytesSentDataSource = new DataSource<double>();

        public ISingleDataSource<double> BytesSentLastSecond { get; }

        public ISingleDataSource<double> PacketsReceivedSource => PacketsReceivedDataSource;
        private readonly DataSource<double> PacketsReceivedDataSource = new DataSource<double>();

        public ISingleDataSource<double> PacketsReceivedLastSecond { get; }

        public ISingleDataSource<double> PacketsSentSource => PacketsSentDataSource;
        private readonly DataSource<double> PacketsSentDataSource = new DataSource<double>();

        public ISingleDataSource<double> PacketsSentLastSecond { get; }

        public ISingleDataSource<double> PacketsLostSource => PacketsLostDataSource;
        private readonly DataSource<double> PacketsLostDataSource = new DataSource<double>();

        public ISingleDataSource<double> PacketsLostLastSecond { get; }

        public ISingleDataSource<double> PacketsSentDiscardedSource => PacketsSentDiscardedDataSource;
        private readonly DataSource<double> PacketsSentDiscardedDataSource = new DataSource<double>();

        public ISingleDataSource<double> PacketsSentDiscardedLastSecond { get; }

        /// <summary>
        /// Each Difference is built over the public view of its own DataSource, so it reads the
        /// same samples that UpdateSources adds.
        /// </summary>
        public PacketStatistics()
        {
            BytesReceivedLastSecond = new Difference(BytesReceivedSource);

            BytesSentLastSecond = new Difference(BytesSentSource);

            PacketsReceivedLastSecond = new Difference(PacketsReceivedSource);

            PacketsSentLastSecond = new Difference(PacketsSentSource);

            PacketsLostLastSecond = new Difference(PacketsLostSource);

            PacketsSentDiscardedLastSecond = new Difference(PacketsSentDiscardedSource);
        }

        /// <summary>
        /// With the default, one call counts one byte. Zero is accepted and changes nothing, and a
        /// negative amount throws before the total is touched.
        /// </summary>
        internal void IncrementBytesReceived(int numberOfBytes = 1)
        {
            if (numberOfBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfBytes), "Cannot increment by a negative value.");
            }
            BytesReceived += numberOfBytes;
        }

        /// <summary>
        /// Unlike the received-bytes method, this one has no default, so callers must always pass
        /// the count.
        /// </summary>
        internal void IncrementBytesSent(int numberOfBytes)
        {
            if (numberOfBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfBytes), "Cannot increment by a negative value.");
            }
            BytesSent += numberOfBytes;
        }

        /// <summary>
        /// This counter and the other parameterless ones step by exactly one per call, so they have
        /// no check on their input.
        /// </summary>
        internal void IncrementPacketsReceived()
        {
            ++PacketsReceived;
        }

        internal void IncrementPacketsSent()
        {
            ++PacketsSent;
        }

        /// <summary>
        /// Lets a gap of several packets be recorded in one call; for example, passing 3 raises
        /// PacketsLost from 10 to 13.
        /// </summary>
        internal void IncrementPacketsLost(int numberOfPackets = 1 )
        {
            if (numberOfPackets < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfPackets), "Cannot increment by a negative value.");
            }
            PacketsLost += numberOfPackets;
        }

        internal void IncrementPacketsSentDiscarded()
        {
            ++PacketsSentDiscarded;
        }

        /// <summary>
        /// Adds one sample to each source. The long counters are widened to double; a total of 1500
        /// bytes is added as 1500.0.
        /// </summary>
        public void UpdateSources()
        {
            // The timestamp goes to its own DateTime source; it has no Difference.
            LastPacketReceivedDataSource.AddData(LastPacketReceived);
            BytesReceivedDataSource.AddData(BytesReceived);
            BytesSentDataSource.AddData(BytesSent);
            PacketsReceivedDataSource.AddData(PacketsReceived);
            PacketsSentDataSource.AddData(PacketsSent);
            PacketsLostDataSource.AddData(PacketsLost);
            PacketsSentDiscardedDataSource.AddData(PacketsSentDiscarded);
        }

        /// <summary>
        /// Each LastSecond value is cast to IDisposable; the ?. only guards against null, and a
        /// value that does not implement IDisposable throws InvalidCastException.
        /// </summary>
        public virtual void Dispose()
        {
            ((IDisposable) BytesReceivedLastSecond)?.Dispose();
            ((IDisposable) BytesSentLastSecond)?.Dispose();
            ((IDisposable) PacketsReceivedLastSecond)?.Dispose();
            ((IDisposable) PacketsSentLastSecond)?.Dispose();
            ((IDisposable) PacketsLostLastSecond)?.Dispose();
            // The backing data sources are disposed after the Difference objects built on top of
            // them.
            LastPacketReceivedDataSource?.Dispose();
            BytesReceivedDataSource?.Dispose();
            BytesSentDataSource?.Dispose();
            PacketsReceivedDataSource?.Dispose();
            PacketsSentDataSource?.Dispose();
            PacketsLostDataSource?.Dispose();
        }
    }
}
