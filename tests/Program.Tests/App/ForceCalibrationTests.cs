using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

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
        var (app, tool) = await TheProgram.ConnectStandInAsync(forceFile);
        await using var _ = app;

        // The rig's force for a step, given time to reach the strain stream
        async Task ApplyAsync(double x, double y)
        {
            await TheProgram.WriteForceAsync(forceFile, FormattableString.Invariant($"{x} {y}"));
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
