/*
 * Exchanges length-prefixed protobuf MazakPacket frames with a local named pipe server. StartAsync
 * opens the pipe client and starts three long-running loops: a reader that deserializes packets
 * into a bounded receive channel, a pump that republishes them on PacketReceived, and a writer
 * that drains the send channel into the pipe. SendPacketAsync only queues into the send channel,
 * so callers never write to the pipe directly. StopAsync completes both channels, replaces them
 * with fresh ones and disposes the pipe, leaving the object ready for another StartAsync. Every
 * ConnectionStatus assignment raises ConnectionStatusChanged.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ProtoBuf;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

public class MazakApiAdapterCommunicationNamedPipe : IMazakApiAdapterCommunication
{
    private readonly Subject<MazakPacket> packetReceived = new();
    /// <summary>
    /// Not readonly because StopAsync swaps in new channels, so a later StartAsync works with
    /// channels that are not completed.
    /// </summary>
    private Channel<MazakPacket> receiveChannel = CreatePacketChannel("Dropped incoming Mazak API data packet");
    
    private Channel<MazakPacket> sendChannel = CreatePacketChannel("Dropped outgoing Mazak API data packet");
    
    private NamedPipeClientStream? namedPipeClient;
    
    private MazakConnectionStatus connectionStatus;

    public IObservable<MazakPacket> PacketReceived => packetReceived.AsObservable();

    public string NamedPipeName { get; set; }

    public MazakConnectionStatus ConnectionStatus
    {
        get => connectionStatus;
        // Raises the event on every assignment, even when the new value equals the old one.
        private set
        {
            MazakConnectionStatus oldValue = connectionStatus;
            connectionStatus = value;
            OnConnectionStatusChanged(oldValue, value);
        }
    }

    private void OnConnectionStatusChanged(MazakConnectionStatus oldStatus, MazakConnectionStatus newStatus)
    {
        ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<MazakConnectionStatus>(oldStatus, newStatus));
    }

    /// <summary>
    /// The API adapter connection changed its connection status.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<MazakConnectionStatus>>? ConnectionStatusChanged;

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="namedPipeName">The named pipe name to connect to.</param>
    public MazakApiAdapterCommunicationNamedPipe(string namedPipeName)
    {
        NamedPipeName = namedPipeName;
    }
    
    public async Task<MazakConnectionStatus> StartAsync(CancellationToken cancellationToken = default)
    {
        // An existing pipe client returns Connected at once, so repeated calls do not open a
        // second pipe.
        if (namedPipeClient is not null)
        {
            return MazakConnectionStatus.Connected;
        }
        
        // The "." server name targets the local machine.
        namedPipeClient = new NamedPipeClientStream(".", NamedPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        
        // Starts at zero with a maximum of one; the reader loop releases it once after connecting,
        // which is what the wait at the end of this method blocks on.
        SemaphoreSlim waitForRunningSemaphore = new SemaphoreSlim(0, 1);
        
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // Linking the caller's token into a local source lets the timeout path cancel all three
        // loops without owning the caller's token.
        cancellationToken.Register(cancellationTokenSource.Cancel);
        
        _ = Task.Factory.StartNew(async () =>
        {
            ConnectionStatus = MazakConnectionStatus.Connecting;
            await namedPipeClient.ConnectAsync(cancellationTokenSource.Token);
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            ConnectionStatus = MazakConnectionStatus.Connected;
            waitForRunningSemaphore.Release();
            
            try
            {
                while (namedPipeClient?.IsConnected ?? false)
                {
                    // Each frame is a fixed 4-byte length prefix followed by the protobuf body,
                    // the same layout WritePacketAsync produces; this read is synchronous on the
                    // stream.
                    MazakPacket? packet = Serializer.DeserializeWithLengthPrefix<MazakPacket>(namedPipeClient, PrefixStyle.Fixed32);
                    if (packet is not null)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Received packet of type {0} (Mazak named pipe connection)", packet.Type);
                        }
                        await receiveChannel.Writer.WriteAsync(packet, cancellationTokenSource.Token);
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Reading from Mazak named pipe connection failed: {0}", ex.Message);
                }
            }

            // Any read failure or a dropped connection ends here, tearing down the channels and
            // the pipe.
            await StopAsync();
        }, TaskCreationOptions.LongRunning);

        _ = Task.Factory.StartNew(async () =>
        {
            await foreach (MazakPacket packet in receiveChannel.Reader.ReadAllAsync(cancellationTokenSource.Token))
            {
                packetReceived.OnNext(packet);
            }
        }, TaskCreationOptions.LongRunning);
       
        _ = Task.Factory.StartNew(async () =>
        {
            await foreach (MazakPacket packet in sendChannel.Reader.ReadAllAsync(cancellationTokenSource.Token))
            {
                await WritePacketAsync(packet, cancellationTokenSource.Token);
            }
        }, TaskCreationOptions.LongRunning);
        
        // Waits up to 60000 ms for the reader loop to connect; if the caller's token is cancelled
        // first, WaitAsync throws instead of returning false.
        if (await waitForRunningSemaphore.WaitAsync(60000, cancellationToken) == false)
        {
            // Loop did not enter the running state within 60 seconds.
            cancellationTokenSource.Cancel();
            namedPipeClient?.Dispose();
            namedPipeClient = null;
            ConnectionStatus = MazakConnectionStatus.Error;
        }

        // Connected after a successful connect, Error after a timeout.
        return ConnectionStatus;
    }

    /// <summary>
    /// With DropOldest, a full queue of 1000 does not make this wait; the oldest queued packet is
    /// discarded and a warning is logged.
    /// </summary>
    public async Task SendPacketAsync(MazakPacket packet, CancellationToken cancellationToken = default)
    {
        await sendChannel.Writer.WriteAsync(packet, cancellationToken);
    }

    private async Task WritePacketAsync(MazakPacket packet, CancellationToken cancellationToken = default)
    {
        // Packets that reach the writer after StopAsync cleared the pipe are discarded without an
        // error.
        if (namedPipeClient is null)
            return;
        
        using MemoryStream memoryStream = new MemoryStream();
        // Building prefix and body in memory first sends the whole frame in a single pipe write.
        Serializer.SerializeWithLengthPrefix(memoryStream, packet, PrefixStyle.Fixed32);
        byte[] buffer = memoryStream.ToArray();
        await namedPipeClient.WriteAsync(buffer, cancellationToken);
    }

    public Task StopAsync()
    {
        // Only a Connected instance is torn down; a call in any other state, such as Connecting,
        // does nothing.
        if (ConnectionStatus == MazakConnectionStatus.Connected)
        {
            ConnectionStatus = MazakConnectionStatus.Disconnecting;
            // Completing the old writers ends the pump and writer ReadAllAsync loops once they
            // drain; a completed channel cannot accept writes, hence the replacements.
            receiveChannel.Writer.Complete();
            sendChannel.Writer.Complete();
            receiveChannel = CreatePacketChannel("Dropped incoming Mazak API data packet");
            sendChannel = CreatePacketChannel("Dropped outgoing Mazak API data packet");
            namedPipeClient?.Dispose();
            namedPipeClient = null;
            ConnectionStatus = MazakConnectionStatus.Disconnected;
        }
        
        return Task.CompletedTask;
    }

    private static Channel<MazakPacket> CreatePacketChannel(string droppedMessage)
    {
        // Holds at most 1000 packets; the callback runs once for each item dropped when full,
        // logging the supplied message.
        return Channel.CreateBounded<MazakPacket>(new BoundedChannelOptions(1000)
        {
            SingleWriter = true,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        }, _ =>
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, droppedMessage);
            }
        });
    }
}
