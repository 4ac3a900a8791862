using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using BrameNia.Machine.MazakApiAdapter.Settings;
using Microsoft.Extensions.Options;
using ProtoBuf;

namespace BrameNia.Machine.MazakApiAdapter;

/// <summary>
/// Server component for the Mazak API adapter.
/// This component communicates with the adapter service running on the local machine with access to the Mazak API.
/// </summary>
public class MazakApiAdapterServer
{
    private readonly MazakApiAdapterOptions options;
    private readonly Subject<MazakPacket> packetReceived = new();
    private readonly Subject<Unit> disconnectedSubject = new();
    
    private BlockingCollection<MazakPacket>? sendQueue;
    private BlockingCollection<MazakPacket>? receiveQueue;
    private NamedPipeServerStream? namedPipeServer;
    private bool isRunning;
    
    public IObservable<MazakPacket> PacketReceived => packetReceived.AsObservable();
    public IObservable<Unit> Disconnected => disconnectedSubject.AsObservable();

    public MazakApiAdapterServer(IOptions<MazakApiAdapterOptions> options)
    {
        this.options = options.Value;
    }

    /// <summary>
    /// Start the adapter server.
    /// </summary>
    public void Start()
    {
        Console.WriteLine("Starting API adapter server");

        if (namedPipeServer is not null)
        {
            return;
        }
        
        // Set flag
        isRunning = true;

        // Queues exist before the pipe accepts a client, so that no early packet finds them missing
        sendQueue = [];
        receiveQueue = [];
        var currentSendQueue = sendQueue;
        var currentReceiveQueue = receiveQueue;
        
        // Establish named pipe communication with adapter component
        namedPipeServer = new NamedPipeServerStream(options.NamedPipeName,
                                                    PipeDirection.InOut,
                                                    1,
                                                    // Message mode exists on Windows only; packets carry their length either way
                                                    OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                                                    PipeOptions.Asynchronous);

        // Task to receive data from API adapter through named pipe
        var receiveTask = Task.Factory.StartNew(async () =>
                                                {
                                                    try
                                                    {
                                                        await namedPipeServer.WaitForConnectionAsync();

                                                        while (namedPipeServer?.IsConnected ?? false)
                                                        {
                                                            // Receive data from API adapter
                                                            var packet = Serializer.DeserializeWithLengthPrefix<MazakPacket>(namedPipeServer, PrefixStyle.Fixed32);

                                                            if (packet is not null)
                                                            {
                                                                Console.WriteLine($"Received packet of type {packet.Type}");
                                                                
                                                                receiveQueue!.Add(packet);
                                                            }
                                                            else
                                                            {
                                                                // End of stream: the client has gone (on Unix the pipe still reports IsConnected)
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine($"Receiving task failed: {ex.Message}");
                                                    }

                                                    // Dispose and restart if disconnected
                                                    namedPipeServer?.Dispose();
                                                    namedPipeServer = null;

                                                    if (isRunning)
                                                    {
                                                        // Let the tasks serving the previous connection finish
                                                        currentSendQueue.CompleteAdding();
                                                        currentReceiveQueue.CompleteAdding();
                                                        Start();
                                                    }
                                                    
                                                    // Raise disconnected notification
                                                    disconnectedSubject.OnNext(Unit.Default);

                                                    Console.WriteLine("Receiving task completed");
                                                },
                                                TaskCreationOptions.LongRunning);
        
        // Task to send outgoing packets to downstream API adapter through named pipe
        var sendTask = Task.Factory.StartNew(async () =>
                                             {
                                                 foreach (var packet in currentSendQueue.GetConsumingEnumerable())
                                                 {
                                                     await SendPacketAsync(packet);
                                                 }

                                                 currentSendQueue.Dispose();
                                                 if (ReferenceEquals(sendQueue, currentSendQueue))
                                                 {
                                                     sendQueue = null;
                                                 }

                                                 Console.WriteLine("Send queue task completed");
                                             }, TaskCreationOptions.LongRunning);
        
        // Task to handle incoming packets
        var packetHandler = Task.Factory.StartNew(() =>
                                                  {
                                                      foreach (var packet in currentReceiveQueue.GetConsumingEnumerable())
                                                      {
                                                          packetReceived.OnNext(packet);
                                                      }
                                                      
                                                      currentReceiveQueue.Dispose();
                                                      if (ReferenceEquals(receiveQueue, currentReceiveQueue))
                                                      {
                                                          receiveQueue = null;
                                                      }
                                                      
                                                      Console.WriteLine("Handle packet task completed");
                                                  }, TaskCreationOptions.LongRunning);
        
        Console.WriteLine("Started API adapter server");
    }
    
    /// <summary>
    /// Send a packet to downstream server handling Mazak communication.
    /// </summary>
    public void SendPacket(MazakPacket packet)
    {
        if (sendQueue?.IsAddingCompleted == false)
        {
            sendQueue?.Add(packet);
        }
    }
    
    /// <summary>
    /// Send a packet to API adapter through named pipe.
    /// </summary>
    private async Task SendPacketAsync(MazakPacket packet)
    {
        if (namedPipeServer is null || !namedPipeServer.IsConnected)
        {
            return;
        }
        
        using var memoryStream = new MemoryStream();
        
        // Serialize packet into a byte array in memory
        Serializer.SerializeWithLengthPrefix(memoryStream, packet, PrefixStyle.Fixed32);

        var encoded = memoryStream.ToArray();

        // Write to named pipe      
        await namedPipeServer.WriteAsync(encoded, 0, encoded.Length);
    }

    public void Stop()
    {
        // A shutdown stops the server, then the host stops it again: by then its tasks may have disposed the queues
        if (!isRunning)
        {
            return;
        }

        isRunning = false;

        sendQueue?.CompleteAdding();
        
        receiveQueue?.CompleteAdding();
        
        namedPipeServer?.Dispose();
        namedPipeServer = null;
    }
}
