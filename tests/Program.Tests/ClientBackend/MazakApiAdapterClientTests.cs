using BrameNia.Machine.MazakApiAdapter;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Microsoft.Extensions.Options;
using ymzAPICore;

namespace Program.Tests.ClientBackend;

/// <summary>The client backend's Mazak service talking to the adapter program of 003 over its named pipe.</summary>
[Collection("Mazak adapter")]
public class MazakApiAdapterClientTests
{
    [Fact]
    public async Task LimitIsWrittenToTheMachinesMacroVariableThroughTheAdapter()
    {
        string pipeName = "MazakClientTest" + Guid.NewGuid().ToString("N");
        var main = typeof(MazakApiController).Assembly.EntryPoint!;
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

        Assert.True(await client.UpdateVibrationLimitToMacroVariableAsync(0.75));

        var machine = new YmzApi();
        machine.Connect("client-test-machine", 683);
        Assert.Equal([0.75], machine.ReadMacroVariables(1, 602, 602)!.Values);

        await client.DisconnectAsync();
        Assert.Equal(ExternalServiceStatus.Disconnected, client.ConnectionStatus);
        await adapter.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
