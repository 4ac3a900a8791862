/*
 * Runs the Mazak API adapter in-process by invoking its entry point, and talks to it over a
 * uniquely named pipe with length-prefixed protobuf MazakPacket messages. Replies are matched to
 * requests by RequestId, and packets the adapter sends unprompted carry none. Each test ends by
 * awaiting the task running Main, which completes only once the adapter has shut down after its
 * client went away.
 */
using System.IO.Pipes;
using BrameNia.Machine.MazakApiAdapter;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using ProtoBuf;

namespace Program.Tests.MazakAdapter;

/// <summary>The adapter program started by its own Main, talked to over its named pipe as the client backend does.</summary>
// The adapters of these tests share their settings file (the user's local app data): one at a time.
[Collection("Mazak adapter")]
public class MazakApiAdapterTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Main is found by reflection and run on the thread pool with a fresh pipe name and the
    /// shutdown-after-disconnect switch, so the returned task ends when the adapter exits. Connect
    /// waits up to 20 seconds for the pipe and throws if it never appears.
    /// </summary>
    private static (Task adapter, NamedPipeClientStream pipe) StartAdapter()
    {
        string pipeName = "MazakAdapterTest" + Guid.NewGuid().ToString("N");
        var main = typeof(MazakApiController).Assembly.EntryPoint!;
        Task adapter = Task.Run(() => main.Invoke(null, [new[] { "--NamedPipeName=" + pipeName, "--IsShutdownAfterDisconnect=true" }]));
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect((int)Timeout.TotalMilliseconds);
        return (adapter, pipe);
    }

    private static Task<MazakPacket> RequestAsync(Stream pipe, MazakPacket request)
    {
        // Fixed32 prefixing writes a four-byte length before each message, and replies are read
        // back with the same framing.
        Serializer.SerializeWithLengthPrefix(pipe, request, PrefixStyle.Fixed32);
        return ReceiveAsync(pipe, request.RequestId);
    }

    /// <summary>The next packet with that request id; the adapter sends its own packets (status, heartbeat) without one.</summary>
    private static Task<MazakPacket> ReceiveAsync(Stream pipe, int? requestId)
    {
        // Deserialisation blocks, so it runs on the thread pool. WaitAsync stops the caller
        // waiting past the timeout, though the read itself keeps going.
        return Task.Run(() =>
        {
            MazakPacket packet;
            do
            {
                // Packets with a different RequestId are discarded, so passing null skips replies
                // and returns the first unprompted packet.
                packet = Serializer.DeserializeWithLengthPrefix<MazakPacket>(pipe, PrefixStyle.Fixed32);
            } while (packet.RequestId != requestId);
            return packet;
        }).WaitAsync(Timeout);
    }

    private static async Task ConnectMachineAsync(Stream pipe, string hostName)
    {
        // Setup with the host name and port 5000 comes before Connect, and each reply must report
        // Success.
        var setup = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.ConnectionSetup, RequestId = 2, SetupInfo = new MazakSetupInfo { HostName = hostName, Port = 5000 } });
        Assert.Equal(MazakResult.Success, setup.Result);
        var connect = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.Connect, RequestId = 3 });
        Assert.Equal(MazakResult.Success, connect.Result);
    }

    [Fact]
    public async Task MacroVariableWrittenThroughTheApiIsReadBackOverThePipe()
    {
        var (adapter, pipe) = StartAdapter();
        using (pipe)
        {
            // Before any connection, the adapter answers a macro variable read with NotConnected
            // instead of data.
            var notConnected = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.MacroVariableRequest, RequestId = 1, MacroVariableRequest = new MazakMacroVariableRequest { BlockStart = 500, BlockEnd = 501 } });
            Assert.Equal(MazakResult.NotConnected, notConnected.Result);

            await ConnectMachineAsync(pipe, "adapter-test-machine");

            // Two values written from block 500 on head 1 are expected back unchanged when blocks
            // 500 to 501 are read.
            var set = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.MacroVariable, RequestId = 4, MacroVariable = new MazakMacroVariable { BlockStart = 500, MachineHead = 1, Variables = [1.5, -2.25] } });
            Assert.Equal(MazakResult.Success, set.Result);
            var get = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.MacroVariableRequest, RequestId = 5, MacroVariableRequest = new MazakMacroVariableRequest { BlockStart = 500, BlockEnd = 501, MachineHead = 1 } });

            Assert.Equal(MazakPacketType.MacroVariable, get.Type);
            Assert.Equal(MazakResult.Success, get.Result);
            Assert.Equal([1.5, -2.25], get.MacroVariable.Variables);
        }
        await adapter.WaitAsync(Timeout);
    }

    [Fact]
    public async Task HeartbeatSendsTheMonitoredMacroVariables()
    {
        var (adapter, pipe) = StartAdapter();
        using (pipe)
        {
            await ConnectMachineAsync(pipe, "heartbeat-test-machine");
            await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.MacroVariable, RequestId = 4, MacroVariable = new MazakMacroVariable { BlockStart = 700, MachineHead = 1, Variables = [42] } });
            // The heartbeat watches block 700 on head 1, just set to 42, and is started by a
            // separate request.
            var configure = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.HeartbeatSetup, RequestId = 5, HeartbeatSetup = new MazakHeartbeatSetup { HeartbeatInterval = 20, MonitoredMacroVariables = [new MazakMacroVariableRequest { BlockStart = 700, BlockEnd = 700, MachineHead = 1 }] } });
            Assert.Equal(MazakResult.Success, configure.Result);
            var start = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.HeartbeatStart, RequestId = 6 });
            Assert.Equal(MazakResult.Success, start.Result);

            var heartbeat = await ReceiveAsync(pipe, requestId: null);

            Assert.Equal(MazakPacketType.MacroVariable, heartbeat.Type);
            Assert.Equal([42.0], heartbeat.MacroVariable.Variables);
        }
        await adapter.WaitAsync(Timeout);
    }

    [Fact]
    public async Task AdapterShutsDownWhenItsClientDisconnects()
    {
        var (adapter, pipe) = StartAdapter();
        var status = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.StatusRequest, RequestId = 1 });
        Assert.Equal(MazakConnectionStatus.Disconnected, status.Status.ConnectionStatus);

        // Disposing the client end closes the pipe, and with IsShutdownAfterDisconnect set, Main
        // is expected to return.
        pipe.Dispose();

        await adapter.WaitAsync(Timeout);
    }

    [Fact]
    public async Task AdapterShutsDownWhenItsClientDiesWhileSendingAPacket()
    {
        var (adapter, pipe) = StartAdapter();
        var status = await RequestAsync(pipe, new MazakPacket { Type = MazakPacketType.StatusRequest, RequestId = 1 });
        Assert.Equal(MazakConnectionStatus.Disconnected, status.Status.ConnectionStatus);

        // The client goes in the middle of a packet, inside its first field
        pipe.Write([.. BitConverter.GetBytes(50), 0x08, 0x80]);
        pipe.Dispose();

        await adapter.WaitAsync(Timeout);
    }
}
