using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using BlazorApp = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Program;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class ForceCalibrationTests
{
    [Fact]
    public async Task ASavedForceCalibrationReachesTheRunningLoadProcessing()
    {
        var storagePath = Directory.CreateTempSubdirectory().FullName;
        var forceFile = Path.Combine(storagePath, "force.txt");
        await using var app = BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={storagePath}", "--ToolStandIn=SilentTools StandIn", $"--ToolStandInForceFile={forceFile}"]);
        var backend = app.Services.GetRequiredService<IBrameNiaBackendProvider>().BrameNiaBackends.OfType<SilentToolsBackend>().Single();
        app.Services.GetRequiredService<IDeviceWatcherProvider>().RefreshDeviceList();

        SilentToolsRepresentation? tool = null;
        for (var i = 0; i < 50 && tool is null; i++, await Task.Delay(100))
        {
            tool = backend.Tools.OfType<SilentToolsRepresentation>().FirstOrDefault(t => t.DeviceName == "SilentTools StandIn");
        }

        Assert.NotNull(tool);
        Assert.Equal(ToolRepresentationState.Ready, await tool.ConnectAsync());

        // The rig's force for a step, given time to reach the strain stream
        async Task ApplyAsync(double x, double y)
        {
            await File.WriteAllTextAsync(forceFile, FormattableString.Invariant($"{x} {y}"));
            await Task.Delay(500);
        }

        // The steps of /force (ForceCalibration's ReferenceStep and MeasureStep), X and then Y, and its Save
        var calibrator = tool.StartForceCalibration(32, 0.993, storagePath)!;
        double[] stepForces = [49.05, 0, 196.2, 245.25];
        await ApplyAsync(0, 0);
        tool.ResetLoadOffset();
        await calibrator.AddReferenceStepAsync();
        foreach (var force in stepForces)
        {
            await ApplyAsync(force, 0);
            await calibrator.AddMeasureStepXAsync(force);
        }

        await ApplyAsync(0, 0);
        tool.ResetLoadOffset();
        await calibrator.AddReferenceStepAsync();
        foreach (var force in stepForces)
        {
            await ApplyAsync(0, force);
            await calibrator.AddMeasureStepYAsync(force);
        }

        Assert.True(calibrator.CalculateResultsAsync());
        Assert.True(await calibrator.TrySaveAsync(storagePath));

        // Without reconnecting, the live load carries the applied force (load = |F| / the tool's load maximum)
        await ApplyAsync(300, 400);
        var forcesX = await tool.StreamingData.ForceX.Take(5).ToList().Timeout(TimeSpan.FromSeconds(10));
        var forcesY = await tool.StreamingData.ForceY.Take(5).ToList().Timeout(TimeSpan.FromSeconds(10));
        var loads = await tool.StreamingData.Load.Take(5).ToList().Timeout(TimeSpan.FromSeconds(10));
        Assert.All(forcesX, force => Assert.InRange(force, 290, 310));
        Assert.All(forcesY, force => Assert.InRange(force, 390, 410));
        Assert.All(loads, load => Assert.InRange(load, 490 / tool.MaxForceLimit, 510 / tool.MaxForceLimit));

        await tool.DisconnectAsync();
    }
}
