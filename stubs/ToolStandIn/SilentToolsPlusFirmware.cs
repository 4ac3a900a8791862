// Stand-in for the tool (README, "Stand-ins"): a Silent Tools Plus tool's network of sensor modules as its firmware runs
// it: the Box3 battery module at the root (0x0003) with the Box1 (0x0001) and Box2 (0x0002) modules on its ports, as
// the product's ping fallback lays them out (BrameNiaNetworkClient). The root gives the host its address (0x0004, the
// AddressRequest/AddressResponse of the Mivelin NetworkClient), every module answers the network tree request with its
// children, the Ping with its data, and the application data sent to it (ModuleFirmware). Packets are framed by the
// product's own StreamPacketHandler and PacketGenerator; the modules stream while the host has them streaming.
using System.Diagnostics;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common.Logging;

namespace ToolStandIn;

internal class SilentToolsPlusFirmware
{
    private const ushort HostAddress = 0x0004;
    private const ushort Broadcast = 0xFFFF;

    private readonly object sync = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Box3Firmware root;
    private readonly ModuleFirmware[] modules;
    private StreamPacketHandler? packetHandler;
    private ByteQueueStream? fromHost;
    private ByteQueueStream? toHost;
    private CancellationTokenSource? streamCancellation;
    private Task? streamTask;

    public SilentToolsPlusFirmware(string toolName, ToolLoad load)
    {
        var box1 = new Box1Firmware(0x0001, toolName, load);
        var box2 = new Box2Firmware(0x0002, toolName, load);
        root = new Box3Firmware(0x0003, toolName, load, box1, box2);
        modules = [root, box1, box2];
    }

    private double Now => clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Occurs when the root has answered a reboot: the tool restarts and its link drops; connecting again finds it back.
    /// </summary>
    public event EventHandler? Rebooting;

    /// <summary>
    /// Starts answering the host on a new link: the modules are idle until the host starts their streams.
    /// </summary>
    public async Task StartAsync(ByteQueueStream fromHost, ByteQueueStream toHost)
    {
        Stop();
        lock (sync)
        {
            foreach (var module in modules)
            {
                module.StopStream();
            }

            this.fromHost = fromHost;
            this.toHost = toHost;
            packetHandler = new StreamPacketHandler(fromHost, toHost);
            packetHandler.PacketReceived += PacketHandler_PacketReceived;
        }

        await packetHandler.StartAsync();
        // On the thread pool: the caller's context (a page's circuit) may be the one that later stops the link.
        var cancellation = streamCancellation = new CancellationTokenSource();
        streamTask = Task.Run(() => StreamAsync(cancellation.Token));
    }

    /// <summary>
    /// Ends the link: the modules stop streaming and the host reads the end of the stream.
    /// </summary>
    public void Stop()
    {
        streamCancellation?.Cancel();
        try
        {
            streamTask?.Wait();
        }
        catch (AggregateException exception) when (exception.InnerException is OperationCanceledException)
        {
        }
        catch (OperationCanceledException)
        {
        }

        streamCancellation?.Dispose();
        streamCancellation = null;
        streamTask = null;

        fromHost?.End();
        packetHandler?.Stop();
        toHost?.End();
        lock (sync)
        {
            if (packetHandler is not null)
            {
                packetHandler.PacketReceived -= PacketHandler_PacketReceived;
            }

            packetHandler = null;
            fromHost = null;
            toHost = null;
        }
    }

    private void PacketHandler_PacketReceived(object? sender, PacketReceivedEventArgs e)
    {
        var packet = e.Packet;
        lock (sync)
        {
            switch (packet.Header.PacketType)
            {
                case PacketType.AddressRequest when packet.Data.Length == 16:
                    Send(root, Broadcast, PacketType.AddressResponse, [.. packet.Data, .. BitConverter.GetBytes(HostAddress)]);
                    break;
                case PacketType.ConnectedDevicesRequest:
                    foreach (var module in modules.Where(m => m.IsPowered))
                    {
                        Send(module, packet.Header.Source, PacketType.ConnectedDevicesResponse,
                            module.Children.Where(c => c.IsPowered).SelectMany(c => BitConverter.GetBytes(c.Address)).ToArray());
                    }

                    break;
#pragma warning disable CS0618 // The product still pings with the obsolete Ping (NetworkClient.SendPingAsync).
                case PacketType.Ping:
                case PacketType.PingRequest:
                    if (Find(packet.Header.Destination) is { } pinged)
                    {
                        Send(pinged, packet.Header.Source, packet.Header.PacketType == PacketType.Ping ? PacketType.Ping : PacketType.PingResponse, packet.Data);
                    }

                    break;
#pragma warning restore CS0618
                case PacketType.ApplicationData:
                    if (Find(packet.Header.Destination) is { } addressed && addressed.Answer(packet.Data, Now) is { } answer)
                    {
                        Send(addressed, packet.Header.Source, PacketType.ApplicationData, answer);
                        if (addressed == root && answer is [(byte)DataType.Response, (byte)CommonCommand.Reboot, ..])
                        {
                            root.Restart();
                            // Not on the link's own thread: ending the link waits for it.
                            Task.Run(() => Rebooting?.Invoke(this, EventArgs.Empty));
                        }
                    }

                    break;
            }
        }
    }

    private ModuleFirmware? Find(ushort address) => modules.FirstOrDefault(m => m.Address == address && m.IsPowered);

    private void Send(ModuleFirmware module, ushort destination, PacketType packetType, byte[] data)
    {
        packetHandler?.SendPacket(PacketGenerator.CreatePacket(module.NextPacketCount(), module.Address, destination, packetType, data));
    }

    private async Task StreamAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            try
            {
                lock (sync)
                {
                    var now = Now;
                    foreach (var module in modules)
                    {
                        foreach (var streamPacket in module.TakeStreamPackets(now))
                        {
                            Send(module, HostAddress, PacketType.ApplicationData, streamPacket);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Tool stand-in: streaming failed: {0}", exception);
                }
            }
        }
    }
}
