/*
 * Acts as a data bridge with no hardware behind it. A generator produces byte frames on a timer,
 * and each frame is raised as BridgeDataReceived with an increasing sequence number and a
 * timestamp. Written data is sent nowhere; it is copied into an array and raised through
 * BridgeDataWritten. Status starts as Connected, and nothing in this class changes it. The
 * constructor's subscription lasts until Dispose, while Start and Stop drive the generator's
 * timer.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Machine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms.Mock;

public class MockMazakPmsDataBridge : IDataBridge
{
    private readonly MockMazakPmsDataGenerator mockMazakPmsDataGenerator;
    private readonly CompositeDisposable disposables = new();
    private int sequenceNumber;

    public DataBridgeStatus Status
    {
        get
        {
            return statusObservable.Output;
        }
        private set
        {
            statusObservable.AddData(value);
        }
    }

    /// <summary>
    /// New subscribers first receive the current status, then any later values from the data
    /// source.
    /// </summary>
    public IObservable<DataBridgeStatus> StatusObservable => statusObservable.StartWith(Status).AsObservable();

    private readonly DataSource<DataBridgeStatus> statusObservable = new(DataBridgeStatus.Connected);

    public event EventHandler<BridgeDataReceivedEventArgs>? BridgeDataReceived;
    public event EventHandler<BridgeDataWrittenEventArgs>? BridgeDataWritten;

    public MockMazakPmsDataBridge()
    {
        mockMazakPmsDataGenerator = new MockMazakPmsDataGenerator();
        disposables.Add(mockMazakPmsDataGenerator.DataSource.Subscribe(OnBridgeDataReceived));
    }

    public void Write(IList<byte> data)
    {
        OnBridgeDataWritten(data.ToArray());
    }

    private void OnBridgeDataWritten(byte[] data)
    {
        BridgeDataWritten?.Invoke(this, new BridgeDataWrittenEventArgs(data));
    }

    private void OnBridgeDataReceived(byte[] data)
    {
        // The post-increment gives the first frame 0, the next 1, and so on; Stop and Start do not
        // reset it.
        BridgeDataReceived?.Invoke(this, new BridgeDataReceivedEventArgs(sequenceNumber++, data, Common.PreciseDateTime.UtcNow));
    }

    public void Dispose()
    {
        disposables.Dispose();
    }

    public void Start()
    {
        mockMazakPmsDataGenerator.Start();
    }

    public void Stop()
    {
        mockMazakPmsDataGenerator.Stop();
    }
}
