// Stands in for the Anybus NetBridge fieldbus bridge device (with the ABCC fieldbus module mounted on it), which can't be
// had here. It answers the TORRELIO host library (TORRELIO.Abcc.Host) as the device does: the bridge command channel
// (TCP, AbccBridgeBuilder.DefaultBridgeCommandChannelRemotePort 2000: the bridge, ABCC message, ABCC IO data, LED and
// statistics objects, the heartbeat, and its own calls into the host's local ABCC object 0xFE), the ABCC message channel
// (TCP, the port the host sets, 2001: the Anybus and network objects, the ADI mapping) and the process data (UDP, the
// ports the host sets: received on 2002, sent to the host's). Behind the fieldbus sits the simulated machine.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TORRELIO.Abcc.Host.bridge;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;
using TORRELIO.AnybusNetBridge.Communication;

namespace AnybusBridge;

public sealed class BridgeDevice : IDisposable
{
    // Objects of the command channel (RemoteBridge, RemoteAbccMessage, RemoteAbccIOData, RemoteLed, RemoteStatistics, LocalAbcc).
    private const byte BridgeObject = 0x01, AbccMessageObject = 0x02, AbccIODataObject = 0x03, LedObject = 0x04, StatisticsObject = 0x06, HostAbccObject = 0xFE;
    // Command codes of the command channel (RemoteObjectBase, RemoteBridge); Get_Attribute and Set_Attribute are the same on the message channel.
    private const byte GetAttribute = 1, SetAttribute = 2, StartCommand = 3, StopCommand = 4, ResetMountedModuleCommand = 5, HeartbeatCommand = 6;
    // Error codes of the command channel (CommandMessageStandardErrorCode).
    private const byte UnsupportedObject = 2, UnsupportedInstance = 3, UnsupportedCommand = 4, UnsupportedAttribute = 5, AttributeNotWritable = 7, TooMuchData = 8, NotEnoughData = 9;
    // Bridge object attributes and states (RemoteBridge, BridgeState).
    private const byte FirmwareVersion = 4, SerialNumber = 5, State = 6, MountedModuleState = 9, HeartbeatTimeout = 10, HardwareRevision = 11, ConfigurationId = 12, ConfiguredReadSize = 13, ConfiguredWriteSize = 14;
    // ABCC message and ABCC IO data instance attributes (RemoteAbccMessageInstance, RemoteAbccIODataInstance).
    private const byte PortNumber = 1, PortStatus = 2, VirtualAttributes = 4, TriggerCondition = 4, ReadSize = 5, WriteSize = 6, PortNumberNet = 7;
    // ABCC objects that the host addresses on the message channel: Anybus (attribute 5 setup complete, 6 exception code) and network (1 type, 3 data format; map commands).
    private const byte AnybusObject = 1, NetworkObject = 3, SetupComplete = 5, ExceptionCode = 6, NetworkType = 1, DataFormat = 3, MapAdiWriteArea = 16, MapAdiReadArea = 17;
    // The base process data cycle: the trigger condition divides it.
    private const int ProcessDataCycleMs = 50;

    private sealed record Attribute(byte[] Value, bool Writable, int MaxSize);

    private readonly IPAddress address;
    private readonly MachineSimulation machine;
    private readonly TextWriter output;
    private readonly ConcurrentDictionary<(byte Object, byte Instance, byte Attribute), Attribute> attributes = new();
    private readonly CancellationTokenSource disposing = new();
    private readonly object writeLock = new();
    private readonly TcpListener commandListener;
    private TcpListener? messageListener;
    private UdpClient? processData;
    private TcpClient? commandClient, messageClient;
    private IPAddress? hostAddress;
    private CancellationTokenSource? running;
    private DateTime lastHeartbeat;
    private int readAreaMapped, writeAreaMapped;
    private byte nextSourceId, txSequence;
    private uint rxPackets, rxDiscarded, txPackets, lostRx;
    private byte? rxSequence;

    public BridgeDevice(IPAddress address, MachineSimulation machine, TextWriter output)
    {
        this.address = address;
        this.machine = machine;
        this.output = output;
        commandListener = new TcpListener(address, AbccBridgeBuilder.DefaultBridgeCommandChannelRemotePort);
        foreach (var (objectId, instances) in new[] { (BridgeObject, 0), (AbccMessageObject, 1), (AbccIODataObject, 1), (LedObject, 4), (StatisticsObject, 1) })
        {
            Define(objectId, 0, 1, [1]); // revision
            Define(objectId, 0, 2, [(byte)instances]);
        }
        Define(BridgeObject, 0, 3, [1]); // product code
        Define(BridgeObject, 0, FirmwareVersion, [1, 0, 0]);
        Define(BridgeObject, 0, SerialNumber, BitConverter.GetBytes(0x20020001u));
        Define(BridgeObject, 0, State, [(byte)BridgeState.Setup]);
        Define(BridgeObject, 0, 7, [0]); // error code
        Define(BridgeObject, 0, 8, [1]); // module identifier
        Define(BridgeObject, 0, MountedModuleState, [(byte)AbccState.Setup]);
        Define(BridgeObject, 0, HeartbeatTimeout, BitConverter.GetBytes((uint)AbccBridgeBuilder.DefaultBridgeHeartbeatTimeout), true);
        Define(BridgeObject, 0, HardwareRevision, BitConverter.GetBytes((ushort)1));
        Define(BridgeObject, 0, ConfigurationId, new byte[32], true);
        Define(BridgeObject, 0, ConfiguredReadSize, BitConverter.GetBytes((ushort)0), true);
        Define(BridgeObject, 0, ConfiguredWriteSize, BitConverter.GetBytes((ushort)0), true);
        Define(AbccMessageObject, 1, PortNumber, BitConverter.GetBytes((ushort)AbccBridgeBuilder.DefaultAbccMessageChannelRemotePort), true);
        Define(AbccMessageObject, 1, PortStatus, [0]);
        Define(AbccMessageObject, 1, 3, [0]); // error code
        Define(AbccMessageObject, 1, VirtualAttributes, [], true, 1524);
        Define(AbccIODataObject, 1, PortNumber, BitConverter.GetBytes((ushort)AbccBridgeBuilder.DefaultAbccProcessDataChannelRemotePort), true);
        Define(AbccIODataObject, 1, PortStatus, [0]);
        Define(AbccIODataObject, 1, 3, [0]); // error code
        Define(AbccIODataObject, 1, TriggerCondition, [RemoteAbccIODataInstance.DefaultTriggerCondition], true);
        Define(AbccIODataObject, 1, ReadSize, BitConverter.GetBytes((ushort)0), true);
        Define(AbccIODataObject, 1, WriteSize, BitConverter.GetBytes((ushort)0), true);
        Define(AbccIODataObject, 1, PortNumberNet, BitConverter.GetBytes((ushort)AbccBridgeBuilder.DefaultAbccProcessDataChannelLocalPort), true);
        Define(AbccIODataObject, 1, 8, [(byte)IODataChannelTransferProtocol.Udp], true);
        foreach (byte led in new byte[] { 1, 2, 5, 6 })
        {
            Define(LedObject, led, 1, [(byte)LedColor.Off], true);
            Define(LedObject, led, 2, [(byte)LedFrequency.Off], true);
        }
        for (byte statistic = 1; statistic <= 8; statistic++)
        {
            Define(StatisticsObject, 1, statistic, statistic <= 6 ? new byte[4] : new byte[1]);
        }
    }

    private void Define(byte objectId, byte instance, byte attribute, byte[] value, bool writable = false, int maxSize = -1)
        => attributes[(objectId, instance, attribute)] = new Attribute(value, writable, maxSize);

    private byte[] Value(byte objectId, byte instance, byte attribute) => attributes[(objectId, instance, attribute)].Value;

    private ushort UInt16Value(byte objectId, byte instance, byte attribute) => BitConverter.ToUInt16(Value(objectId, instance, attribute));

    private void Put(byte objectId, byte instance, byte attribute, byte[] value)
        => attributes[(objectId, instance, attribute)] = attributes[(objectId, instance, attribute)] with { Value = value };

    private AbccState ModuleState => (AbccState)Value(BridgeObject, 0, MountedModuleState)[0];

    public void Start()
    {
        commandListener.Start();
        output.WriteLine($"Anybus bridge stand-in: command channel on {commandListener.LocalEndpoint}; machine {machine}.");
        _ = Task.Run(() => AcceptCommandChannelsAsync(disposing.Token));
        _ = Task.Run(() => WatchHeartbeatAsync(disposing.Token));
    }

    public void Dispose()
    {
        disposing.Cancel();
        StopBridge("the stand-in ends");
        commandListener.Stop();
        commandClient?.Dispose();
    }

    private async Task AcceptCommandChannelsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await commandListener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The bridge serves one host: a new connection takes the place of the last.
            commandClient?.Dispose();
            commandClient = client;
            hostAddress = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            lastHeartbeat = DateTime.UtcNow;
            output.WriteLine($"Host {client.Client.RemoteEndPoint} connected to the command channel.");
            _ = Task.Run(() => ServeAsync(client, CommandMessage.MessageHeaderLength, header => CommandMessage.GetDataSizeFromHeader(header), HandleCommandChannelMessage, cancellationToken));
        }
    }

    // Reads the framed messages of one channel: an 8-byte header that gives the size of the data that follows.
    private async Task ServeAsync(TcpClient client, int headerLength, Func<byte[], int> dataSize, Func<byte[], byte[]?> handle, CancellationToken cancellationToken)
    {
        try
        {
            var stream = client.GetStream();
            var header = new byte[headerLength];
            while (true)
            {
                await stream.ReadExactlyAsync(header, cancellationToken);
                var message = new byte[headerLength + dataSize(header)];
                header.CopyTo(message, 0);
                await stream.ReadExactlyAsync(message.AsMemory(headerLength), cancellationToken);
                if (handle(message) is { } response)
                {
                    Send(client, response);
                }
            }
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or ObjectDisposedException or OperationCanceledException or SocketException)
        {
            if (client == commandClient)
            {
                output.WriteLine("The host closed the command channel.");
                StopBridge("the command channel is closed");
            }
        }
        finally
        {
            client.Dispose();
        }
    }

    private void Send(TcpClient? client, byte[] bytes)
    {
        try
        {
            lock (writeLock)
            {
                client?.GetStream().Write(bytes);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            output.WriteLine($"Could not send to the host: {exception.Message}");
        }
    }

    private byte[]? HandleCommandChannelMessage(byte[] bytes)
    {
        var message = CommandMessage.FromBytes(bytes);
        if (!message.IsRequest)
        {
            // The host's answer to a call into its local ABCC object.
            if (message.IsError)
            {
                output.WriteLine($"The host refused the call into its object 0x{message.Object:X2}: error {message.MessageData.FirstOrDefault()}.");
            }
            return null;
        }

        var response = (CommandMessage)message.Clone();
        response.IsRequest = false;
        response.MessageData.Clear();
        var error = HandleCommand(message, response.MessageData);
        if (error != null)
        {
            response.IsError = true;
            response.MessageData.Clear();
            response.MessageData.Add(error.Value);
        }
        return response.ToBytes().ToArray();
    }

    private byte? HandleCommand(CommandMessage command, IList<byte> responseData)
    {
        var key = (command.Object, command.Instance, command.Attribute);
        if (!attributes.Keys.Any(k => k.Object == command.Object))
        {
            return UnsupportedObject;
        }
        if (!attributes.Keys.Any(k => k.Object == command.Object && k.Instance == command.Instance))
        {
            return UnsupportedInstance;
        }

        switch (command.CommandCode)
        {
            case GetAttribute:
                if (!attributes.TryGetValue(key, out var attribute))
                {
                    return UnsupportedAttribute;
                }
                if (command.Object == StatisticsObject)
                {
                    UpdateStatistics();
                }
                foreach (var b in attributes[key].Value)
                {
                    responseData.Add(b);
                }
                return null;
            case SetAttribute:
                if (!attributes.TryGetValue(key, out attribute))
                {
                    return UnsupportedAttribute;
                }
                if (!attribute.Writable)
                {
                    return AttributeNotWritable;
                }
                if (attribute.MaxSize < 0 && command.DataSize < attribute.Value.Length)
                {
                    return NotEnoughData;
                }
                if (command.DataSize > (attribute.MaxSize < 0 ? attribute.Value.Length : attribute.MaxSize))
                {
                    return TooMuchData;
                }
                Put(command.Object, command.Instance, command.Attribute, command.MessageData.ToArray());
                ReportSet(command);
                return null;
            case StartCommand or StopCommand or ResetMountedModuleCommand or HeartbeatCommand when command.Object == BridgeObject && command.Instance == 0:
                if (command.CommandCode == StartCommand)
                {
                    StartBridge();
                }
                else if (command.CommandCode == StopCommand)
                {
                    StopBridge("the host stopped it");
                }
                else if (command.CommandCode == ResetMountedModuleCommand)
                {
                    ResetModule();
                }
                else
                {
                    lastHeartbeat = DateTime.UtcNow;
                }
                return null;
            default:
                return UnsupportedCommand;
        }
    }

    private void ReportSet(CommandMessage command)
    {
        var value = command.MessageData.ToArray();
        string? what = (command.Object, command.Instance, command.Attribute) switch
        {
            (BridgeObject, 0, HeartbeatTimeout) => $"heartbeat timeout {BitConverter.ToUInt32(value)} ms",
            (BridgeObject, 0, ConfigurationId) => $"configuration id {Convert.ToHexString(value)[..16]}…",
            (BridgeObject, 0, ConfiguredReadSize) => $"configured read process data size {BitConverter.ToUInt16(value)} bytes",
            (BridgeObject, 0, ConfiguredWriteSize) => $"configured write process data size {BitConverter.ToUInt16(value)} bytes",
            (AbccMessageObject, 1, PortNumber) => $"ABCC message port {BitConverter.ToUInt16(value)}",
            (AbccMessageObject, 1, VirtualAttributes) => $"{value.Length} bytes of virtual attributes",
            (AbccIODataObject, 1, PortNumber) => $"process data port of the bridge {BitConverter.ToUInt16(value)}",
            (AbccIODataObject, 1, PortNumberNet) => $"process data port of the host {BitConverter.ToUInt16(value)}",
            (AbccIODataObject, 1, ReadSize) => $"read process data size {BitConverter.ToUInt16(value)} bytes (machine configuration: {machine.ReadAreaSize})",
            (AbccIODataObject, 1, WriteSize) => $"write process data size {BitConverter.ToUInt16(value)} bytes (machine configuration: {machine.WriteAreaSize})",
            (AbccIODataObject, 1, TriggerCondition) => $"trigger condition {value[0]}",
            (AbccIODataObject, 1, 8) => $"process data transfer protocol {(IODataChannelTransferProtocol)value[0]}",
            (LedObject, _, 1) => $"LED {command.Instance} color {(LedColor)value[0]}",
            (LedObject, _, 2) => $"LED {command.Instance} frequency {(LedFrequency)value[0]}",
            _ => null,
        };
        output.WriteLine($"Host set {what ?? $"object {command.Object} instance {command.Instance} attribute {command.Attribute}"}.");
    }

    private void UpdateStatistics()
    {
        uint[] counters = [rxPackets, rxDiscarded, txPackets, lostRx, 0, txPackets];
        for (byte statistic = 1; statistic <= 6; statistic++)
        {
            Put(StatisticsObject, 1, statistic, BitConverter.GetBytes(counters[statistic - 1]));
        }
        Put(StatisticsObject, 1, 7, [rxSequence ?? 0]);
        Put(StatisticsObject, 1, 8, [txSequence]);
    }

    private void StartBridge()
    {
        if (running != null)
        {
            return;
        }
        running = CancellationTokenSource.CreateLinkedTokenSource(disposing.Token);
        Put(BridgeObject, 0, State, [(byte)BridgeState.Running]);
        lastHeartbeat = DateTime.UtcNow;
        messageListener = new TcpListener(address, UInt16Value(AbccMessageObject, 1, PortNumber));
        messageListener.Start();
        processData = new UdpClient(new IPEndPoint(address, UInt16Value(AbccIODataObject, 1, PortNumber)));
        Put(AbccMessageObject, 1, PortStatus, [1]);
        Put(AbccIODataObject, 1, PortStatus, [1]);
        output.WriteLine($"Bridge started: ABCC messages on {messageListener.LocalEndpoint}, process data on {processData.Client.LocalEndPoint}.");
        var token = running.Token;
        _ = Task.Run(() => AcceptMessageChannelAsync(messageListener, token));
        _ = Task.Run(() => ReceiveProcessDataAsync(processData, token));
        _ = Task.Run(() => SendProcessDataAsync(processData, token));
    }

    private void StopBridge(string reason)
    {
        var stopping = Interlocked.Exchange(ref running, null);
        if (stopping == null)
        {
            return;
        }
        stopping.Cancel();
        messageListener?.Stop();
        messageClient?.Dispose();
        processData?.Dispose();
        Put(BridgeObject, 0, State, [(byte)BridgeState.Setup]);
        Put(AbccMessageObject, 1, PortStatus, [0]);
        Put(AbccIODataObject, 1, PortStatus, [0]);
        output.WriteLine($"Bridge stopped: {reason}.");
    }

    private void ResetModule()
    {
        readAreaMapped = writeAreaMapped = 0;
        Put(BridgeObject, 0, MountedModuleState, [(byte)AbccState.Setup]);
        output.WriteLine("Mounted ABCC module reset: state Setup.");
    }

    private async Task WatchHeartbeatAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(250, cancellationToken).ContinueWith(_ => { });
            var timeout = BitConverter.ToUInt32(Value(BridgeObject, 0, HeartbeatTimeout));
            if (running != null && DateTime.UtcNow - lastHeartbeat > TimeSpan.FromMilliseconds(timeout))
            {
                output.WriteLine($"No heartbeat from the host in {timeout} ms.");
                StopBridge("heartbeat timeout");
                commandClient?.Dispose();
            }
        }
    }

    private async Task AcceptMessageChannelAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                messageClient?.Dispose();
                messageClient = client;
                output.WriteLine($"Host {client.Client.RemoteEndPoint} connected to the ABCC message channel.");
                _ = Task.Run(() => ServeAsync(client, Message.MessageHeaderLength, header => Message.GetDataFieldSizeFromHeader(header), HandleAbccMessage, cancellationToken));
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    // The mounted ABCC module answers the host's commands.
    private byte[]? HandleAbccMessage(byte[] bytes)
    {
        var command = Message.Parse(bytes);
        if (!command.Command)
        {
            return null;
        }
        return HandleAbccCommand(command).Render();
    }

    private Message HandleAbccCommand(Message command)
    {
        byte attribute = command.CmdExt[0];
        if (command.DestinationObjectId != AnybusObject && command.DestinationObjectId != NetworkObject)
        {
            return command.NewErrorResponse(ErrorCode.UnsupportedObject);
        }
        if (command.InstanceId != 1)
        {
            return command.NewErrorResponse(ErrorCode.UnsupportedInstance);
        }

        switch (command.DestinationObjectId, command.CommandCode, attribute)
        {
            case (AnybusObject, GetAttribute, ExceptionCode):
                // The exception code is always 0 in this stub, while a real ABCC module reports
                // the code of any exception it has entered.
                return command.NewResponse((byte)0); // no exception
            case (AnybusObject, SetAttribute, SetupComplete):
                if (command.Data.Count != 1)
                {
                    return command.NewErrorResponse(command.Data.Count < 1 ? ErrorCode.NotEnoughData : ErrorCode.TooMuchData);
                }
                if (ModuleState != AbccState.Setup)
                {
                    return command.NewErrorResponse(ErrorCode.InvalidState);
                }
                if (command.Data[0] != 0)
                {
                    output.WriteLine($"Host completed the setup: read area {readAreaMapped} bytes, write area {writeAreaMapped} bytes mapped.");
                    _ = Task.Run(() => RunNetworkAsync(running?.Token ?? CancellationToken.None));
                }
                return command.NewResponse();
            case (AnybusObject or NetworkObject, SetAttribute, _):
                return command.NewErrorResponse(ErrorCode.AttributeNotSettable);
            case (NetworkObject, GetAttribute, NetworkType):
                // The network type is always PROFINET IO in this stub, while a real ABCC module
                // reports the type of the fieldbus it is built for.
                return command.NewResponse((ushort)TORRELIO.Abcc.Host.network.NetworkType.ProfinetIO);
            case (NetworkObject, GetAttribute, DataFormat):
                return command.NewResponse(TORRELIO.Abcc.Host.network.NetworkInstance.BigEndianDataFormat); // PROFINET is big endian
            case (NetworkObject, MapAdiReadArea or MapAdiWriteArea, _):
                return MapAdi(command);
            case (_, GetAttribute, _):
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt0);
            default:
                return command.NewErrorResponse(ErrorCode.UnsupportedCommand);
        }
    }

    // Map_ADI_Read_Area / Map_ADI_Write_Area: CmdExt holds the ADI number, the data its type, element count and order;
    // the answer gives the ADI's offset in the process data area.
    private Message MapAdi(Message command)
    {
        if (ModuleState != AbccState.Setup)
        {
            return command.NewErrorResponse(ErrorCode.InvalidState);
        }
        if (command.Data.Count < 4)
        {
            return command.NewErrorResponse(ErrorCode.NotEnoughData);
        }

        bool isRead = command.CommandCode == MapAdiReadArea;
        int size = DataType.GetById(command.Data[0]).Size * command.Data[1];
        int offset = isRead ? readAreaMapped : writeAreaMapped;
        int areaSize = UInt16Value(AbccIODataObject, 1, isRead ? ReadSize : WriteSize);
        if (offset + size > areaSize || offset > byte.MaxValue)
        {
            return command.NewErrorResponse(ErrorCode.OutOfRange);
        }

        if (isRead)
        {
            readAreaMapped += size;
        }
        else
        {
            writeAreaMapped += size;
        }
        output.WriteLine($"Host mapped ADI 0x{BitConverter.ToUInt16(command.CmdExt.ToArray()):X} ({(string)DataType.GetById(command.Data[0])} x {command.Data[1]}) to the {(isRead ? "read" : "write")} area at {offset}.");
        return command.NewResponse((byte)offset);
    }

    // After the setup the module initializes the network, waits for the PLC and exchanges process data with it.
    private async Task RunNetworkAsync(CancellationToken cancellationToken)
    {
        foreach (var (state, delay) in new[] { (AbccState.NwInit, 100), (AbccState.WaitProcess, 200), (AbccState.ProcessActive, 500) })
        {
            await Task.Delay(delay, cancellationToken);
            Put(BridgeObject, 0, MountedModuleState, [(byte)state]);
            output.WriteLine($"Mounted ABCC module: state {state}.");

            // The bridge tells the host through its local ABCC object (0xFE, instance 1, attribute 1: the ABCC state).
            var call = new CommandMessage { SourceID = nextSourceId++, Object = HostAbccObject, Instance = 1, Attribute = 1, IsRequest = true, CommandCode = SetAttribute };
            call.MessageData.Add((byte)state);
            Send(commandClient, call.ToBytes().ToArray());
        }
        machine.Start();
    }

    private async Task ReceiveProcessDataAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            // A sequence number, then the write area.
            var buffer = datagram.Buffer;
            if (buffer.Length != 1 + UInt16Value(AbccIODataObject, 1, WriteSize) || ModuleState != AbccState.ProcessActive)
            {
                rxDiscarded++;
                continue;
            }
            if (rxSequence is { } previous && buffer[0] != (byte)(previous + 1))
            {
                lostRx += (uint)(byte)(buffer[0] - previous - 1);
            }
            rxSequence = buffer[0];
            rxPackets++;
            machine.Written(buffer[1..]);
        }
    }

    private async Task SendProcessDataAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(ProcessDataCycleMs * Math.Max(1, (int)Value(AbccIODataObject, 1, TriggerCondition)[0]), cancellationToken).ContinueWith(_ => { });
            if (ModuleState is not (AbccState.ProcessActive or AbccState.Idle) || hostAddress is not { } host)
            {
                continue;
            }

            // A sequence number, the ABCC state, then the read area.
            var readArea = machine.ReadArea(UInt16Value(AbccIODataObject, 1, ReadSize));
            var frame = new byte[2 + readArea.Length];
            frame[0] = ++txSequence;
            frame[1] = (byte)ModuleState;
            readArea.CopyTo(frame, 2);
            try
            {
                await socket.SendAsync(frame, new IPEndPoint(host, UInt16Value(AbccIODataObject, 1, PortNumberNet)), cancellationToken);
                txPackets++;
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
        }
    }
}
