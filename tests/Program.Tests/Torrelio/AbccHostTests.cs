/*
 * Tests of the ABCC host library and the Anybus net bridge's command channel. They cover how
 * messages are framed and parsed, how an error reply over a loopback message channel surfaces as
 * an exception, and how ADI values are set, validated and read through commands and process data.
 * They also check the float byte order and a heartbeat timeout round trip through RemoteBridge.
 * Listeners bind to port 0, so each test gets a free loopback port.
 */
using System.Net;
using System.Net.Sockets;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.anybus;
using TORRELIO.Abcc.Host.applicationdata;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;
using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Common.Abcc;
using ErrorResponseException = TORRELIO.Abcc.Host.message.ErrorResponseException;

namespace Program.Tests.Torrelio;

public class AbccHostTests
{
    /// <summary>
    /// A command from source 7 to the application data object with the command extension 5, 0. The
    /// instance and data vary.
    /// </summary>
    private static Message Command(CommandCode code, ushort instanceId, params byte[] data) => new Message.Builder()
        .SetSourceId(7)
        .SetDestinationObjectId(ApplicationData.AbccObjectID)
        .SetInstanceId(instanceId)
        .SetCommandFlag(true)
        .SetCommandCode(code)
        .SetCmdExt(new byte[] { 5, 0 })
        .SetData(data)
        .Build();

    [Fact]
    public void AbccMessageIsFramedAndParsedBack()
    {
        var bytes = Command(CommandCode.SetAttribute, 0x0102, 0x34, 0x12).Render();

        // Source, object 0xFE, instance 0x0102 low byte first, 0x42 as the command flag plus code
        // 2, a data size of 2, the extension, then the data.
        Assert.Equal(new byte[] { 7, 0xFE, 0x02, 0x01, 0x42, 2, 5, 0, 0x34, 0x12 }, bytes);
        Assert.Equal(2, Message.GetDataFieldSizeFromHeader(bytes));
        var parsed = Message.Parse(bytes);
        Assert.True(parsed.Command);
        Assert.False(parsed.Error);
        Assert.Equal((int)(byte)CommandCode.SetAttribute, parsed.CommandCode);
        Assert.Equal((ushort)0x0102, parsed.InstanceId);
        Assert.Equal(new byte[] { 5, 0 }, parsed.CmdExt);
        Assert.Equal(new byte[] { 0x34, 0x12 }, parsed.Data);
        // Nine bytes hold one byte less than the header and the data, so parsing fails.
        Assert.Throws<InvalidDataException>(() => Message.Parse(bytes[..9]));
    }

    [Fact]
    public void BridgeCommandMessageIsFramedAndParsedBack()
    {
        var command = new CommandMessage { SourceID = 3, Object = 0xFE, Instance = 1, Attribute = 2, IsRequest = true, CommandCode = 2 };
        command.MessageData.Add(0x04);

        var bytes = command.ToBytes().ToArray();

        // The data size 1 follows the 0x42 as two little-endian bytes, and the single data byte
        // comes last.
        Assert.Equal(new byte[] { 16, 3, 0xFE, 1, 2, 0x42, 1, 0, 0x04 }, bytes);
        Assert.Equal(1, CommandMessage.GetDataSizeFromHeader(bytes));
        var parsed = CommandMessage.FromBytes(bytes);
        Assert.True(parsed.IsRequest);
        Assert.Equal((byte)2, parsed.CommandCode);
        Assert.Equal((3, 0xFE, 1, 2), (parsed.SourceID, parsed.Object, parsed.Instance, parsed.Attribute));
        Assert.Equal(new byte[] { 0x04 }, parsed.MessageData);
    }

    [Fact]
    public async Task ErrorResponseOfTheModuleRaisesErrorResponseException()
    {
        // The bridge's ABCC message channel, answering the first command with an error.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var bridge = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // A GetAttribute carries no data, so the header alone is the whole command.
            var header = new byte[Message.MessageHeaderLength];
            await stream.ReadExactlyAsync(header);
            var command = Message.Parse(header);
            await stream.WriteAsync(command.NewErrorResponse(ErrorCode.InvalidState).Render());
            return command;
        });

        using var abcc = new Abcc.Builder()
            .SetLocalAddress(IPAddress.Loopback)
            .SetRemoteAddress(IPAddress.Loopback)
            .SetMessageChannelRemotePort(((IPEndPoint)listener.LocalEndpoint).Port)
            .SetMessageResponseTimeout(5000)
            .SetDataTransferProtocol(IODataChannelTransferProtocol.Udp)
            .Build();
        // The receive loop must run for the error reply to reach the synchronous call below.
        var receiving = abcc.ReceiveMessagesAsync(CancellationToken.None);

        // Sends a GetAttribute to the Anybus object and throws when the reply is an error.
        var exception = Assert.Throws<ErrorResponseException>(() => abcc.AnybusInstance.GetExceptionCode());

        Assert.Equal((byte)ErrorCode.InvalidState, exception.ErrorCode);
        var sent = await bridge;
        Assert.Equal(Anybus.ObjectId, sent.DestinationObjectId);
        Assert.Equal((int)(byte)CommandCode.GetAttribute, sent.CommandCode);
        // The bridge closes its connection after replying, and the test awaits the receive loop to
        // its end.
        await receiving;
    }

    [Fact]
    public void ApplicationDataIsWrittenAndReadThroughItsEvents()
    {
        var applicationData = new ApplicationData();
        // ADI 0x10 with two unsigned 16-bit elements.
        var adi = ApplicationDataFactory.NewUnsignedShortInstance(0x10, 2, "speed");
        applicationData.Register(adi);
        var changes = new List<(int, ushort)>();
        var reads = new List<int>();
        // Values above 1000 are refused with OutOfRange; a null error code accepts them.
        adi.ValueValidationRequested += (sender, e) => e.ErrorCode = e.ValueToValidate > 1000 ? ErrorCode.OutOfRange : null;
        adi.ValueChanged += (sender, e) => changes.Add((e.Index, e.Value));
        adi.ValueRead += (sender, e) => reads.Add(e.Index);

        // The network sets the values attribute: 300 and 5, little endian.
        Assert.False(applicationData.HandleReceivedCommand(Command(CommandCode.SetAttribute, 0x10, 0x2C, 0x01, 0x05, 0x00)).Error);
        Assert.Equal(new[] { (0, (ushort)300), (1, (ushort)5) }, changes);

        // A value that the validation refuses is answered with its error, and nothing changes.
        var refused = applicationData.HandleReceivedCommand(Command(CommandCode.SetAttribute, 0x10, 0xE9, 0x03, 0x05, 0x00));
        Assert.True(refused.Error);
        Assert.Equal(new[] { (byte)ErrorCode.OutOfRange }, refused.Data);
        Assert.Equal(2, changes.Count);

        reads.Clear(); // validation reads the current values too
        var read = applicationData.HandleReceivedCommand(Command(CommandCode.GetAttribute, 0x10));
        // The current 300 and 5 are returned in the same little-endian layout, and each read
        // raises ValueRead for its index.
        Assert.Equal(new byte[] { 0x2C, 0x01, 0x05, 0x00 }, read.Data);
        Assert.Equal(new[] { 0, 1 }, reads);

        // Process data from a big endian network goes the same way.
        applicationData.HandleReceivedAdiProcessData(new byte[] { 0x00, 0x07, 0x00, 0x08 }, 0x10, true);
        Assert.Equal(((ushort)7, (ushort)8), (adi[0], adi[1]));
        var output = new byte[4];
        // A null return means that no error occurred.
        Assert.Null(applicationData.HandleTransmitAdiProcessData(output, 0x10, true));
        Assert.Equal(new byte[] { 0x00, 0x07, 0x00, 0x08 }, output);
    }

    [Fact]
    public async Task BridgeCommandArrivingInPiecesIsReadWholeAndAnswered()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The channel connects to the listener, which stands in for the bridge.
        using var channel = new CommandChannel(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, 5000);
        using var bridge = await listener.AcceptTcpClientAsync();
        var stream = bridge.GetStream();
        var request = new CommandMessage { SourceID = 9, Object = 0x42, Instance = 1, Attribute = 2, IsRequest = true, CommandCode = 1 };
        foreach (var b in new byte[] { 1, 2, 3 }) request.MessageData.Add(b);
        // Eight header bytes and three data bytes: eleven in all.
        var bytes = request.ToBytes().ToArray();

        // TCP may deliver the header and the payload in several segments.
        foreach (var piece in new[] { bytes[..3], bytes[3..9], bytes[9..] })
        {
            await stream.WriteAsync(piece);
            await Task.Delay(100);
        }

        // The answer holds the header and one data byte, the error code.
        var answer = new byte[CommandMessage.MessageHeaderLength + 1];
        await stream.ReadExactlyAsync(answer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        var response = CommandMessage.FromBytes(answer);
        // The reply echoes the source and the object, is flagged as an error and is no longer a
        // request.
        Assert.Equal(((byte)9, (byte)0x42, true, false), (response.SourceID, response.Object, response.IsError, response.IsRequest));
        Assert.Equal(new byte[] { 0x2 }, response.MessageData); // unsupported object: none is registered
    }

    [Fact]
    public void ApplicationDataWithoutAdisReportsHighestInstanceZero()
    {
        // Attribute 4 of the static instance: the highest instance number, 0 while no ADI is registered.
        var highest = new ApplicationData().GetVirtualAttributes().Single(attribute => attribute.Attribute == 4);

        Assert.Equal(new byte[] { 0, 0 }, highest.Value);
    }

    [Fact]
    public void FloatTakesTheFieldbusByteOrderLikeTheOtherTypes()
    {
        // 1.5 on a big endian network, both ways.
        Assert.Equal(new byte[] { 0x3F, 0xC0, 0, 0 }, 1.5f.ConvertToBytes(false));
        Assert.Equal(1.5f, ((IList<byte>)new byte[] { 0x3F, 0xC0, 0, 0 }).ConvertFromBytes(typeof(float), false));
    }

    [Fact]
    public async Task HeartbeatTimeoutSetInMillisecondsIsReadBack()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var channel = new CommandChannel(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, 5000);
        using var client = await listener.AcceptTcpClientAsync();
        var device = Task.Run(async () =>
        {
            // The bridge keeps the attribute as the host set it, and answers a get with it.
            var stream = client.GetStream();
            var value = new List<byte>();
            // The first request sets the value and the second gets it.
            for (var i = 0; i < 2; i++)
            {
                var header = new byte[CommandMessage.MessageHeaderLength];
                await stream.ReadExactlyAsync(header);
                var data = new byte[CommandMessage.GetDataSizeFromHeader(header)];
                await stream.ReadExactlyAsync(data);
                var response = CommandMessage.FromBytes(header.Concat(data));
                response.IsRequest = false;
                // Code 2 sets the value and its data is stored; code 1 gets the value and is
                // answered with the stored bytes.
                if (response.CommandCode == 2) value = [.. response.MessageData];
                response.MessageData.Clear();
                if (response.CommandCode == 1) value.ForEach(response.MessageData.Add);
                await stream.WriteAsync(response.ToBytes().ToArray());
            }
        });
        var bridge = new RemoteBridge(channel);

        // The value is in milliseconds.
        bridge.SetHeartbeatTimeout(1500);

        // The get must return what the set stored, so both directions agree on units and byte
        // order.
        Assert.Equal(1500u, bridge.GetHeartbeatTimeout());
        await device.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
