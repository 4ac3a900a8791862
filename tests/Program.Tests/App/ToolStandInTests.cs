using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using BlazorApp = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Program;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class ToolStandInTests
{
    [Fact]
    public async Task TheSilentToolsBackendConnectsTheStandInToolAndReceivesItsStream()
    {
        // The program's own services, started with the setting that adds the stand-in tool
        await using var app = BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={Directory.CreateTempSubdirectory().FullName}", "--ToolStandIn=SilentTools StandIn"]);
        var backend = app.Services.GetRequiredService<IBrameNiaBackendProvider>().BrameNiaBackends.OfType<SilentToolsBackend>().Single();
        app.Services.GetRequiredService<IDeviceWatcherProvider>().RefreshDeviceList();

        SilentToolsRepresentation? tool = null;
        for (var i = 0; i < 50 && tool is null; i++, await Task.Delay(100))
        {
            tool = backend.Tools.OfType<SilentToolsRepresentation>().FirstOrDefault(t => t.DeviceName == "SilentTools StandIn");
        }

        Assert.NotNull(tool);
        Assert.Equal(ToolRepresentationState.Ready, await tool.ConnectAsync());

        // The temperature comes from Box1's thermistor counts, the tool's angle from its acceleration buffers
        var temperatures = await tool.StreamingData.Temperature.Take(3).ToList().Timeout(TimeSpan.FromSeconds(10));
        var angles = await tool.StreamingData.ToolLevelAngle.Take(3).ToList().Timeout(TimeSpan.FromSeconds(10));
        Assert.All(temperatures, temperature => Assert.InRange(temperature, 15, 45));
        Assert.All(angles, angle => Assert.InRange(angle, 10, 14));

        await tool.DisconnectAsync();
    }
}
