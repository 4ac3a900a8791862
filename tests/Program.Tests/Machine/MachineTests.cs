/*
 * Tests the machine data path from raw process-data frames to decoded, scaled signals and back
 * again. The Cpc1 and Cpc2 decoding tests build frames by hand against the XML layouts defined
 * here. The later tests drive a Cpc1 Machine over MockDataBridge and over the Anybus bridge
 * device, and a Cpc2DataHandler over MockSocketBridge facing a raw TCP emulator. Each of them
 * sends a feed override or an action and waits, for at most 30 seconds, for the answer to come
 * back through the bridge.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using AnybusBridge;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Mock;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using TORRELIO.AnybusNetBridge;

namespace Program.Tests.Machine;

public class MachineTests
{
    /// <summary>
    /// Byte-order block shared by both layouts. The multi-byte values written by Put and
    /// BinaryWriter use the host's byte order, which matches it on little-endian hosts.
    /// </summary>
    private const string LittleEndian = "<ByteOrder><OutputId>1</OutputId><Description>LittleEndian</Description></ByteOrder>";

    // Read area: header 0-7, acknowledgement 8, feed 12, X 16, C 20, action 24/28. Write area: action 0/4, feed 8, aux 12.
    private const string Cpc1Xml = "<Configuration><MachineData><InterfaceVersion>1.2</InterfaceVersion>" + LittleEndian + "</MachineData><SignalLayout>"
        + "<ToMachineAcknowledgedActionConfigurations><ToMachineAcknowledgedActionConfiguration><Index>1</Index><TypeMemoryOffset>0</TypeMemoryOffset><ValueMemoryOffset>4</ValueMemoryOffset><AckMemoryOffset>8</AckMemoryOffset></ToMachineAcknowledgedActionConfiguration></ToMachineAcknowledgedActionConfigurations>"
        + "<FromMachineActionConfigurations><FromMachineActionConfiguration><Index>1</Index><TypeMemoryOffset>24</TypeMemoryOffset><ValueMemoryOffset>28</ValueMemoryOffset></FromMachineActionConfiguration></FromMachineActionConfigurations>"
        + "<FromMachineActualFeedConfigurations><FromMachineActualFeedConfiguration><ScalingGradient>0.1</ScalingGradient><Index>1</Index><MemoryOffset>12</MemoryOffset></FromMachineActualFeedConfiguration></FromMachineActualFeedConfigurations>"
        + "<FromMachineActualPositionOrSpeedConfigurations>"
        + "<FromMachineActualPositionOrSpeedConfiguration><Index>1</Index><Name>X</Name><Type>0</Type><OutputMode>0</OutputMode><MemoryOffset>16</MemoryOffset><Position><ScalingGradient>0.001</ScalingGradient></Position></FromMachineActualPositionOrSpeedConfiguration>"
        + "<FromMachineActualPositionOrSpeedConfiguration><Index>2</Index><Name>C</Name><Type>1</Type><OutputMode>2</OutputMode><MemoryOffset>20</MemoryOffset><Position><ScalingGradient>0.001</ScalingGradient></Position><Speed><ScalingGradient>1</ScalingGradient></Speed></FromMachineActualPositionOrSpeedConfiguration>"
        + "</FromMachineActualPositionOrSpeedConfigurations>"
        + "<ToMachineFeedMultiplicatorConfigurations><ToMachineDataConfiguration><Index>1</Index><MemoryOffset>8</MemoryOffset><ScaleFactor>100</ScaleFactor><MaxValue>2</MaxValue></ToMachineDataConfiguration></ToMachineFeedMultiplicatorConfigurations>"
        + "<ToMachineAuxConfigurations><ToMachineAuxConfiguration><Index>3</Index><MemoryOffset>12</MemoryOffset><ScaleFactor>1</ScaleFactor><MaxValue>10</MaxValue></ToMachineAuxConfiguration></ToMachineAuxConfigurations>"
        + "</SignalLayout></Configuration>";

    /// <summary>
    /// Cpc2 layout with length unit 1, channels Main and Sub, one spindle S1, and axes X (type 0)
    /// and B (type 1). The decoding test reads X in inch units and B in degrees.
    /// </summary>
    private const string Cpc2Xml = "<Configuration><MachineData><InterfaceVersion>2.0</InterfaceVersion><LengthUnit>1</LengthUnit>" + LittleEndian + "</MachineData><SignalLayout>"
        + "<MachineChannelConfigurations><MachineChannelConfig><Index>0</Index><Name>Main</Name></MachineChannelConfig><MachineChannelConfig><Index>1</Index><Name>Sub</Name></MachineChannelConfig></MachineChannelConfigurations>"
        + "<MachineSpindleConfigurations><MachineSpindleConfiguration><Index>0</Index><Name>S1</Name></MachineSpindleConfiguration></MachineSpindleConfigurations>"
        + "<FromMachineAxesConfigurations><FromMachineAxisConfiguration><Index>0</Index><Name>X</Name><Type>0</Type></FromMachineAxisConfiguration><FromMachineAxisConfiguration><Index>1</Index><Name>B</Name><Type>1</Type></FromMachineAxisConfiguration></FromMachineAxesConfigurations>"
        + "<TimestampConfiguration /></SignalLayout></Configuration>";

    /// <summary>
    /// Eight-byte header at the start of every frame; the decoding tests expect it to yield
    /// interface version major 2, manufacturer id 7 and machine id 9.
    /// </summary>
    private static readonly byte[] Header = [2, 0, 0x00, 0x07, 0, 0, 0, 9];

    private static void Put(byte[] frame, int offset, int value) => BitConverter.GetBytes(value).CopyTo(frame, offset);

    /// <summary>
    /// Writes a Cpc2 frame in read-area order. First come the header, heartbeat 1 and machine
    /// status. Then the main and the sub channel each get a status, tool id 12, action type and
    /// action value, the sub value always 0. Spindle speed 1200, positions 254000 and 90000, and
    /// timestamp 4242 follow. The decoding test checks that the result is exactly the read-area
    /// size.
    /// </summary>
    private static byte[] Cpc2Frame(ushort mainActionType, short mainActionValue, ushort subActionType)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Header);
        writer.Write((byte)1);
        writer.Write((byte)FromMachineStatus.MachineReset);
        foreach (var (actionType, actionValue) in new[] { (mainActionType, mainActionValue), (subActionType, (short)0) })
        {
            writer.Write((ushort)FromMachineChannelStatus.ProgramRunning);
            writer.Write((ushort)12);
            writer.Write(actionType);
            writer.Write(actionValue);
        }
        writer.Write((short)1200);
        writer.Write(254000);
        writer.Write(90000);
        writer.Write(4242u);
        return stream.ToArray();
    }

    private static async Task<T> WithTimeout<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(30));

    [Fact]
    public void Cpc1FrameDecodesIntoTheSignalsOfItsLayout()
    {
        var configuration = MachineConfiguration.CreateFromXml(Cpc1Xml);
        // The read area is 32 bytes because its last signal, the action value, sits at offset 28
        // plus 4. The write area ends with aux at 12 plus 4, giving 16.
        var frame = new byte[configuration.GetReadAreaSize()];
        Header.CopyTo(frame, 0);
        Put(frame, 12, 1500);
        Put(frame, 16, 12345);
        Put(frame, 20, 90);
        Put(frame, 24, PredefinedActions.AxesMode);
        Put(frame, 28, 0b01); // axis 1 reports position, axis 2 speed
        int? axisModes = null;

        // axisModes is passed by ref so the AxesMode action in the frame can set it from its value
        // 0b01; the test expects 1 afterwards.
        var data = FromMachineData.Create(DateTime.UtcNow, frame, configuration, ref axisModes);

        Assert.Equal((32, 16), (frame.Length, configuration.GetWriteAreaSize()));
        Assert.Equal(((byte)2, (ushort)7, 9u), (data.InterfaceVersionMajor, data.ManufacturerId, data.MachineId));
        // Raw feed 1500 times ScalingGradient 0.1 gives 150, and raw X 12345 times 0.001 gives
        // 12.345. C, with output mode 2, comes back as speed with gradient 1, so its raw 90 stays
        // 90.
        Assert.Equal(150, data.ActualFeedRates.Single().Value, 6);
        Assert.Equal(1, axisModes);
        Assert.Equal(PredefinedActions.AxesMode, data.ActionRequests.Single().ActionType);
        var (x, c) = (data.ActualPositionsOrSpeeds[0], data.ActualPositionsOrSpeeds[1]);
        Assert.Equal((PositionOrSpeedOutputMode.Position, AxisType.Linear), (x.OutputMode, x.AxisType));
        Assert.Equal(12.345, x.Value, 6);
        Assert.Equal((PositionOrSpeedOutputMode.Speed, AxisType.Rotary, 90d), (c.OutputMode, c.AxisType, c.Value));
    }

    [Fact]
    public void Cpc2FrameDecodesIntoTheSignalsOfItsLayout()
    {
        var configuration = MachineConfigurationCpc2.CreateFromXml(Cpc2Xml);
        var frame = Cpc2Frame(Cpc2Actions.SetLoadLimit, 50, 0);

        var data = FromMachineDataCpc2.Create(DateTime.UtcNow, frame, configuration);

        Assert.Equal(frame.Length, configuration.GetReadAreaSize());
        Assert.Equal(((byte)2, (ushort)7, 9u, (byte)1, FromMachineStatus.MachineReset), (data.InterfaceVersionMajor, data.ManufacturerId, data.MachineId, data.HeartBeat, data.MachineStatus));
        var main = data.MachineChannelData[0];
        Assert.Equal((FromMachineChannelStatus.ProgramRunning, (ushort)12, Cpc2Actions.SetLoadLimit, (short)50), (main.Status, main.ToolCncId, main.ActionType, main.ActionValue));
        Assert.Equal(1200, data.ActualSpeeds.Single().Value);
        // 254000 ten-thousandths of an inch is 25.4 inches, which the decoder reports as 645.16
        // mm; B's 90000 thousandths of a degree gives 90.
        Assert.Equal(645.16, data.ActualPositions[0].Value, 6); // inch machine, 1/10000 inch
        Assert.Equal(90, data.ActualPositions[1].Value, 6); // 1/1000 degree
        Assert.Equal(4242u, data.DataTimestamp);
    }

    [Fact]
    public async Task MockDataBridgeServesTheChannelsOfItsConfigurationToTheMachine()
    {
        var configuration = MachineConfiguration.CreateFromXml(Cpc1Xml);
        // The bridge takes the same configuration as the machine, and the asserts below expect it
        // to expose exactly feed channel 1, aux channel 3 and no speed channels.
        using var bridge = new MockDataBridge(configuration, 20, 1, 60, 120, 10);
        var machine = new Eldatix.Mitedor.BrameNia.Machine.Cpc1.Machine(configuration, bridge);
        var feedOverride = new TaskCompletionSource<int>();
        var actualFeed = new TaskCompletionSource<double>();
        // Skips raw zero and completes with the first nonzero value the machine writes to feed
        // channel 1.
        using var _ = bridge.FeedMultiplicators[1].Subscribe(raw => { if (raw != 0) feedOverride.TrySetResult(raw); });
        // Completes once the actual feed read back exceeds 60, that is, once the override has
        // reached the simulated machine and returned in the read area.
        machine.DataReceived += (_, e) => { if (e.Data.ActualFeedRates.Single().Value > 60) actualFeed.TrySetResult(e.Data.ActualFeedRates.Single().Value); };

        Assert.Equal(new[] { 1 }, bridge.FeedMultiplicators.Keys);
        Assert.Equal(new[] { 3 }, bridge.AuxChannels.Keys);
        Assert.Empty(bridge.SpeedMultiplicators);
        // 3 exceeds the channel's MaxValue 2 and is refused; 1.5 is accepted and scaled by
        // ScaleFactor 100 to the raw 150 awaited next.
        Assert.Equal(ToMachineDataUpdateResult.ValueOutOfRange, machine.SetFeedMultiplicator(1, 3));
        Assert.Equal(ToMachineDataUpdateResult.Success, machine.SetFeedMultiplicator(1, 1.5));
        Assert.Equal(150, await WithTimeout(feedOverride.Task));
        Assert.Equal(60.9, await WithTimeout(actualFeed.Task), 6); // 60 mm/min raised by 1.5 %

        // Per the layout, action 1 writes type and value at write offsets 0 and 4, and its
        // acknowledgement is read at read offset 8; the request completes once the mock
        // acknowledges.
        var request = await machine.SendAcknowledgedActionAsync(1, PredefinedActions.ActiveToolId, 5);
        await request.WaitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((ActionRequestStatus.Completed, ActionRequestResult.Success), (request.Status, request.Result));
    }

    [Fact]
    public async Task Cpc2ActionsFromAnEmulatorAreAcknowledgedOrRefused()
    {
        var configuration = MachineConfigurationCpc2.CreateFromXml(Cpc2Xml);
        var writeSize = configuration.GetWriteAreaSize();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The test plays the machine side: it listens on a free loopback port and MockSocketBridge
        // connects to it as the client.
        using var bridge = new MockSocketBridge(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, configuration.GetReadAreaSize(), writeSize);
        // The accept is pending before StartAsync connects, and the emulator's end of the socket
        // is awaited afterwards.
        var accepted = listener.AcceptTcpClientAsync();
        await bridge.StartAsync();
        using var emulator = await WithTimeout(accepted);
        var stream = emulator.GetStream();
        var handler = new Cpc2DataHandler(bridge, configuration);
        var received = new TaskCompletionSource<Cpc2ActionRequest>();
        // This subscription accepts only SetLoadLimit values up to 100, so the main channel's 50
        // passes. Nothing subscribes to StopRecording, which the sub channel sends.
        using var subscription = handler.ActionReceived(Cpc2Actions.SetLoadLimit, value => value <= 100).Subscribe(r => received.TrySetResult(r));

        await stream.WriteAsync(Cpc2Frame(Cpc2Actions.SetLoadLimit, 50, Cpc2Actions.StopRecording));

        var request = await WithTimeout(received.Task);
        Assert.Equal((0, 50), (request.Channel, request.Value));
        var packet = new byte[writeSize];
        ushort mainAck = 0, subAck = 0;
        // Write-area packets keep arriving, and earlier ones may not hold both acknowledgements
        // yet. Reading continues until byte 6 echoes SetLoadLimit for the main channel and byte 16
        // carries ActionUnsupportedErrorAck for the refused sub-channel action.
        while (mainAck != Cpc2Actions.SetLoadLimit || subAck != Cpc2Actions.ActionUnsupportedErrorAck)
        {
            await stream.ReadExactlyAsync(packet).AsTask().WaitAsync(TimeSpan.FromSeconds(30));
            (mainAck, subAck) = (BitConverter.ToUInt16(packet, 2 + 4), BitConverter.ToUInt16(packet, 12 + 4));
        }
        Assert.Equal(DataBridgeStatus.Operational, bridge.Status);
    }

    [Fact]
    public async Task TorrelioDataBridgeExchangesProcessDataWithTheAnybusBridge()
    {
        // The Anybus bridge stand-in (stubs/AnybusBridge) on its default ports, on this machine.
        var configuration = MachineConfiguration.CreateFromXml(Cpc1Xml);
        // BridgeDevice serves the Anybus bridge protocol on loopback, with MachineSimulation
        // producing data from the same Cpc1 configuration; log output is discarded.
        using var device = new BridgeDevice(IPAddress.Loopback, new MachineSimulation(configuration, TextWriter.Null), TextWriter.Null);
        device.Start();
        using var bridge = new TorrelioDataBridge(IPAddress.Loopback, configuration.GetReadAreaSize(), configuration.GetWriteAreaSize())
        {
            TransferProtocol = ProcessDataTransferProtocol.Udp,
            ReceiveFilterDivisor = 1
        };
        // The status is subscribed before Start, so a switch to Operational during start-up is
        // still observed.
        var operational = bridge.StatusObservable.FirstAsync(status => status == DataBridgeStatus.Operational).ToTask();

        bridge.Start();

        await operational.WaitAsync(TimeSpan.FromSeconds(30));
        var machine = new Eldatix.Mitedor.BrameNia.Machine.Cpc1.Machine(configuration, bridge);
        var feeds = new HashSet<double>();
        var feedChanged = new TaskCompletionSource();
        // DataReceived may fire on another thread, so the set is locked. The task completes when a
        // second distinct feed value arrives, which shows data keeps flowing rather than a single
        // frame.
        machine.DataReceived += (_, e) => { lock (feeds) { if (feeds.Add(e.Data.ActualFeedRates.Single().Value) && feeds.Count > 1) feedChanged.TrySetResult(); } };
        await feedChanged.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The action goes to the bridge in the write area and its acknowledgement comes back in the read area.
        var request = await machine.SendAcknowledgedActionAsync(1, PredefinedActions.ActiveToolId, 5);
        await request.WaitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((ActionRequestStatus.Completed, ActionRequestResult.Success), (request.Status, request.Result));
    }
}
