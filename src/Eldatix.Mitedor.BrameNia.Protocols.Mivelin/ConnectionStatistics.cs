using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

/// <summary>
/// Holds statistics related to a single or multiple BrameNia Mivelin network connections.
/// </summary>
public class ConnectionStatistics : PacketStatistics, IDisposable
{
    /// <summary>
    /// Gets the total number of packet length errors.
    /// </summary>
    public long PacketLengthErrors { get; private set; }

    /// <summary>
    /// Gets the total number of packet CRC errors.
    /// </summary>
    public long PacketCrcErrors { get; private set; }

    /// <summary>
    /// Gets the packet length errors source.
    /// </summary>
    public ISingleDataSource<double> PacketLengthErrorsSource => PacketLengthErrorsDataSource;

    /// <summary>
    /// Gets the data source representing the number of packet length errors during the latest second.
    /// </summary>
    public ISingleDataSource<double> PacketLengthErrorsLastSecond { get; }

    /// <summary>
    /// Gets the packet CRC errors source.
    /// </summary>
    public ISingleDataSource<double> PacketCrcErrorsSource => PacketCrcErrorsDataSource;

    /// <summary>
    /// Gets the data source representing the number of packet CRC errors during the latest second.
    /// </summary>
    public ISingleDataSource<double> PacketCrcErrorsLastSecond { get; }

    /// <summary>
    /// Gets the individual network nodes' statistics.
    /// </summary>
    public ConcurrentDictionary<ushort, PacketStatistics> NetworkNodesStatistics { get; } = new ConcurrentDictionary<ushort, PacketStatistics>();

    private readonly DataSource<double> PacketLengthErrorsDataSource = new();
    private readonly DataSource<double> PacketCrcErrorsDataSource = new();
    private readonly Timer updateTimer;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionStatistics"/> class.
    /// </summary>
    public ConnectionStatistics()
        : base()
    {
        PacketLengthErrorsLastSecond = new Difference(PacketLengthErrorsSource);
        PacketCrcErrorsLastSecond = new Difference(PacketCrcErrorsSource);
        updateTimer = new Timer(UpdateTimerCallback, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void UpdateTimerCallback(object state)
    {
        UpdateSources();
        PacketLengthErrorsDataSource.AddData(PacketLengthErrors);
        PacketCrcErrorsDataSource.AddData(PacketCrcErrors);

        foreach (PacketStatistics networkNodeStatistics in NetworkNodesStatistics.Values)
        {
            networkNodeStatistics.UpdateSources();
        }
    }

    internal void IncrementPacketLengthErrors()
    {
        PacketLengthErrors++;
    }

    internal void IncrementPacketCrcErrors()
    {
        PacketCrcErrors++;
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        updateTimer?.Dispose();
        (PacketLengthErrorsLastSecond as IDisposable)?.Dispose();
        (PacketCrcErrorsLastSecond as IDisposable)?.Dispose();
        PacketLengthErrorsDataSource?.Dispose();
        PacketCrcErrorsDataSource?.Dispose();
        base.Dispose();
    }
}
