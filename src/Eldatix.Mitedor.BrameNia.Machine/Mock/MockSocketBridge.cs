/*
 * Connects to a machine emulator over TCP and stands in for the machine's data bridge. StartAsync
 * connects, reports Operational and starts a background loop that reads fixed-size packets and
 * raises BridgeDataReceived for each. When the connection ends, the status falls back to
 * Disconnected. Write sends a packet as given and raises BridgeDataWritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    /// <summary>
    /// A data bridge to a machine emulator over TCP: the emulator sends packets of the read area size, and each
    /// packet written to the bridge (of the write area size) is sent to it as it is.
    /// </summary>
    public class MockSocketBridge : IDataBridge, IDisposable
    {
        private readonly IPAddress address;
        private readonly int port;
        private readonly int fromBridgeProcessDataSize;
        private readonly TcpClient client = new();
        /// <summary>
        /// Starts as Disconnected, so Status has a value before StartAsync; a subscriber gets the
        /// current status at once and then each later change.
        /// </summary>
        private readonly BehaviorSubject<DataBridgeStatus> statusSubject = new(DataBridgeStatus.Disconnected);
        /// <summary>
        /// Numbers received packets from 0 up, and only the receive loop changes it.
        /// </summary>
        private int sequenceNumber;

        public MockSocketBridge(IPAddress address, int port, int fromBridgeProcessDataSize, int toBridgeProcessDataSize)
        {
            this.address = address ?? throw new ArgumentNullException(nameof(address));
            this.port = port;
            this.fromBridgeProcessDataSize = fromBridgeProcessDataSize;
        }

        public DataBridgeStatus Status => statusSubject.Value;

        public IObservable<DataBridgeStatus> StatusObservable => statusSubject;

        public event EventHandler<BridgeDataReceivedEventArgs>? BridgeDataReceived;

        public event EventHandler<BridgeDataWrittenEventArgs>? BridgeDataWritten;

        public async Task StartAsync()
        {
            // Status becomes Operational only after the connection succeeds; a failed connect
            // throws here and leaves it Disconnected.
            await client.ConnectAsync(address, port).ConfigureAwait(false);
            statusSubject.OnNext(DataBridgeStatus.Operational);
            // The loop is not awaited, so StartAsync returns once connected and packets are read
            // on a pool thread.
            _ = Task.Run(ReceivePacketsAsync);
        }

        private async Task ReceivePacketsAsync()
        {
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    // A new array per packet, so a handler may keep the one it gets.
                    var packet = new byte[fromBridgeProcessDataSize];
                    // ReadExactlyAsync waits until the whole packet is in. A stream that ends
                    // first throws EndOfStreamException, which is an IOException and so ends the
                    // loop below.
                    await stream.ReadExactlyAsync(packet).ConfigureAwait(false);
                    BridgeDataReceived?.Invoke(this, new BridgeDataReceivedEventArgs(sequenceNumber++, packet, PreciseDateTime.UtcNow));
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "MockSocketBridge: connection to {0}:{1} ended - {2}", address, port, e.Message);
                }
            }

            // Reached only after one of the caught exceptions, so the status turns Disconnected
            // once the connection is gone.
            statusSubject.OnNext(DataBridgeStatus.Disconnected);
        }

        public void Write(IList<byte> data)
        {
            var bytes = data.ToArray();
            // Bytes go out only while connected; before StartAsync or after the connection drops
            // nothing is sent, yet BridgeDataWritten still fires with the packet.
            if (client.Connected)
            {
                client.GetStream().Write(bytes);
            }

            BridgeDataWritten?.Invoke(this, new BridgeDataWrittenEventArgs(bytes));
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
