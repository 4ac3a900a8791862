/*
 * Runs the adapter program's entry point on a background task with a fresh named pipe for each
 * test, so client and adapter sit on two sides of one pipe in the same process. The first test
 * writes a limit through MazakApiAdapterClient and reads it back through YmzApi. The second starts
 * and stops MazakApiAdapterCommunicationNamedPipe twice against two adapter runs.
 * --IsShutdownAfterDisconnect lets each adapter task end once its client disconnects, which the
 * closing waits check.
 */
using BrameNia.Machine.MazakApiAdapter;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Microsoft.Extensions.Options;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ymzAPICore;

namespace Program.Tests.ClientBackend;

/// <summary>The client backend's Mazak service talking to the Mazak API adapter program over its named pipe.</summary>
[Collection("Mazak adapter")]
public class MazakApiAdapterClientTests
{
    [Fact]
    public async Task LimitIsWrittenToTheMachinesMacroVariableThroughTheAdapter()
    {
        // A GUID suffix gives each run its own pipe name, so an adapter left over from another run
        // cannot answer.
        string pipeName = "MazakClientTest" + Guid.NewGuid().ToString("N");
        var main = typeof(MazakApiController).Assembly.EntryPoint!;
        // Invoke passes the string array as Main's single argument; the task ends when the adapter
        // shuts down.
        Task adapter = Task.Run(() => main.Invoke(null, [new[] { "--NamedPipeName=" + pipeName, "--IsShutdownAfterDisconnect=true" }]));

        string folder = Directory.CreateTempSubdirectory().FullName;
        using var settingsManager = new SettingsManager(new MockStoragePathProvider(folder), new MockSystemInfoService());
        var id = Guid.NewGuid();
        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        settings.ServiceConfigs[id.ToString()] = new ServiceConfig
        {
            ServiceId = id,
            ServiceType = Guid.Parse(MazakApiAdapterClient.ServiceTypeGuidString),
            SpecificConfig = new MazakApiSettings { SetupInfo = new MazakSetupInfo { HostName = "client-test-machine", Port = 683 }, MacroVariablesStartAddress = 600 },
        };
        settingsManager.SaveSettings(settings);

        var client = new MazakApiAdapterClient(settingsManager, Options.Create(new MazakApiAdapterOptions { NamedPipeName = pipeName }), id);
        await client.ConnectAsync();
        Assert.Equal(ExternalServiceStatus.Connected, client.ConnectionStatus);

        // The limit 0.75 is sent with MacroVariablesStartAddress set to 600, and the test expects
        // it in variable 602.
        Assert.True(await client.UpdateVibrationLimitToMacroVariableAsync(0.75));

        var machine = new YmzApi();
        // A separate YmzApi connection to the same host and port reads what the adapter wrote.
        machine.Connect("client-test-machine", 683);
        Assert.Equal([0.75], machine.ReadMacroVariables(1, 602, 602)!.Values);

        await client.DisconnectAsync();
        Assert.Equal(ExternalServiceStatus.Disconnected, client.ConnectionStatus);
        await adapter.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task TheNamedPipeCarriesPacketsAgainAfterItWasStoppedAndStarted()
    {
        string pipeName = "MazakClientTest" + Guid.NewGuid().ToString("N");
        var main = typeof(MazakApiController).Assembly.EntryPoint!;
        var communication = new MazakApiAdapterCommunicationNamedPipe(pipeName);

        // The adapter shuts down after each disconnect: the second start meets a new adapter on the same pipe.
        for (int requestId = 1; requestId <= 2; requestId++)
        {
            Task adapter = Task.Run(() => main.Invoke(null, [new[] { "--NamedPipeName=" + pipeName, "--IsShutdownAfterDisconnect=true" }]));
            int id = requestId;
            // Subscribed before the setup packet is sent so the answer cannot slip by; the copy of
            // requestId keeps each round's filter on its own id.
            var answer = communication.PacketReceived.FirstAsync(packet => packet.RequestId == id).ToTask();
            Assert.Equal(MazakConnectionStatus.Connected, await communication.StartAsync());

            await communication.SendPacketAsync(new MazakPacket { Type = MazakPacketType.ConnectionSetup, RequestId = id, SetupInfo = new MazakSetupInfo { HostName = "client-test-machine", Port = 683 } });

            Assert.Equal(MazakResult.Success, (await answer.WaitAsync(TimeSpan.FromSeconds(20))).Result);
            await communication.StopAsync();
            // Waiting for the adapter to exit before the next round leaves the pipe name free for
            // the new adapter.
            await adapter.WaitAsync(TimeSpan.FromSeconds(20));
        }
    }
}
