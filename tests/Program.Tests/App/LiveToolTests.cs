using System.Reflection;
using Bunit;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Microsoft.Extensions.DependencyInjection;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class LiveToolTests
{
    [Fact]
    public async Task LiveStreamsFollowTheForceOnTheStandIn()
    {
        var forceFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "force.txt");
        File.WriteAllText(forceFile, "245.25 0");
        var (app, tool) = await ConnectStandInAsync(forceFile);
        await using var _ = app;
        var data = tool.StreamingData;

        // In the calibration rig the tool carries its force still; without the force file it cuts, vibrates and warms up
        var rigTemperature = (await NextAsync(data.Temperature, _ => true)).Max();
        await NextAsync(data.Vibration, vibration => vibration < 0.05);
        File.Delete(forceFile);
        await NextAsync(data.Vibration, vibration => vibration > 0.5);
        await NextAsync(data.Temperature, temperature => temperature > rigTemperature + 0.5);
        File.WriteAllText(forceFile, "245.25 0");
        await NextAsync(data.Vibration, vibration => vibration < 0.05);

        await tool.DisconnectAsync();
    }

    [Fact]
    public async Task ToolSetupReadsTheToolsAngleAndGivesTheOffsetToATargetAngle()
    {
        var (app, tool) = await ConnectStandInAsync();
        await using var _ = app;
        using var context = CreateContext(app);

        // The page's first mode shows the offset to the target angle: the stand-in stands at 12°, to a target of 0°
        var page = context.Render<ToolSetupGraph>();
        page.WaitForAssertion(() => Assert.InRange(page.FindComponent<GraphLevel>().Instance.Angle, 10, 14), TimeSpan.FromSeconds(30));

        // A target angle of 20° goes to the tool, and the offset follows
        page.FindComponent<InputDecimalNumberComponent>().Find("input").Change("20");
        page.FindComponent<InputDecimalNumberComponent>().Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal(20, ((IToolLevelSource)tool).TargetAngle.Output), TimeSpan.FromSeconds(30));
        page.WaitForAssertion(() => Assert.InRange(page.FindComponent<GraphLevel>().Instance.Angle, -10, -6), TimeSpan.FromSeconds(30));

        await tool.DisconnectAsync();
    }

    [Fact]
    public async Task ToolSettingsRenameTheToolWhichTakesTheNameOnRestartAndRefuseAnEmptyOrTooLongName()
    {
        var (app, tool) = await ConnectStandInAsync();
        await using var _ = app;
        using var context = CreateContext(app);
        context.JSInterop.Setup<ScrollViewer.WindowDimension>("getWindowDimensions").SetResult(new() { Width = 1200, Height = 800 });
        var page = context.Render<Settings_SilentTools>();
        page.FindComponent<SetToolName>().FindAll("span.material-icons").Single(icon => icon.TextContent.Trim() == "edit").Click();
        page.WaitForElement("#inputName", TimeSpan.FromSeconds(10));

        void Save(string name)
        {
            page.Find("#inputName").Change(name);
            page.Find("form").Submit();
        }

        // The page's own checks refuse these: nothing is written to the tool
        foreach (var name in new[] { "", new string('x', 20) })
        {
            Save(name);
            Assert.Equal("true", page.Find("#inputName").GetAttribute("aria-invalid"));
            Assert.Null(tool.PendingName.Output);
        }

        var renamed = $"{tool.ToolNamePrefix} Lathe7";
        Save("Lathe7");
        page.WaitForAssertion(() => Assert.Equal(renamed, tool.PendingName.Output), TimeSpan.FromSeconds(30));
        // SaveToolNameAsync sets the pending name first, then writes it to each module
        await Task.Delay(2000);

        // Restart: the tool comes back with the name read back from it, which it now advertises, and the notice is gone
        IEnumerable<AngleSharp.Dom.IElement> Restart() => page.FindAll("button").Where(button => button.TextContent == "Restart");
        Restart().Single().Click();
        for (var i = 0; i < 600 && (tool.State, tool.Name) != (ToolRepresentationState.Ready, renamed); i++)
        {
            await Task.Delay(100);
        }

        // The reconnect is done a little after its Ready (the handlers of Ready still run; a disconnect among them fails them)
        await Task.Delay(2000);

        page.WaitForAssertion(() => Assert.Contains(renamed, page.FindComponent<SetToolName>().Markup), TimeSpan.FromSeconds(10));
        Assert.Null(tool.PendingName.Output);
        Assert.Empty(Restart());

        await tool.DisconnectAsync();
    }

    [Fact]
    public async Task TheSurfaceQualityViewStopsFollowingToolChangesWhenClosed()
    {
        var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        await using var _ = app;
        var tools = app.Services.GetRequiredService<ICurrentToolService>();
        var handlers = typeof(CurrentToolService).GetField(nameof(ICurrentToolService.CurrentToolChanged), BindingFlags.Instance | BindingFlags.NonPublic)!;
        int Followers() => ((Delegate?)handlers.GetValue(tools))?.GetInvocationList().Length ?? 0;
        var before = Followers();

        using var context = CreateContext(app);
        context.Render<SurfaceQuality>();
        Assert.True(Followers() > before);
        await context.DisposeComponentsAsync();

        Assert.Equal(before, Followers());
    }
}
