using System.Reactive.Linq;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class ToolStandInTests
{
    [Fact]
    public async Task TheSilentToolsBackendConnectsTheStandInToolAndReceivesItsStream()
    {
        // The program's own services, started with the setting that adds the stand-in tool
        var (app, tool) = await ConnectStandInAsync();
        await using var _ = app;

        // The temperature comes from Box1's thermistor counts, the tool's angle from its acceleration buffers
        var temperatures = await tool.StreamingData.Temperature.Take(3).ToList().Timeout(TimeSpan.FromSeconds(10));
        var angles = await tool.StreamingData.ToolLevelAngle.Take(3).ToList().Timeout(TimeSpan.FromSeconds(10));
        Assert.All(temperatures, temperature => Assert.InRange(temperature, 15, 45));
        Assert.All(angles, angle => Assert.InRange(angle, 10, 14));

        await tool.DisconnectAsync();
    }
}
