using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class ToolStatusCheckRecordingTests
{
    [Fact]
    public async Task ARecordedToolCheckGivesTheComparisonItsHits()
    {
        var forceFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "force.txt");
        await TheProgram.WriteForceAsync(forceFile, "0 0");
        var (app, tool) = await TheProgram.ConnectStandInAsync(forceFile);
        await using var _ = app;
        var toolCheck = app.Services.GetRequiredService<ToolCheckModule>();

        // The measure step: hits in the checked direction (a jump of the force on the tool tip, then back) until it
        // counts three, as a user hits until the page counts them (a busy machine may stall the stand-in past a hit)
        await toolCheck.StartToolCheckAsync();
        await Task.Delay(1500);
        for (var hit = 0; hit < 6 && toolCheck.CurrentMeasurement!.ImpulseList.Count < 3; hit++)
        {
            await TheProgram.WriteForceAsync(forceFile, "300 -300");
            await Task.Delay(1000);
            await TheProgram.WriteForceAsync(forceFile, "0 0");
            await Task.Delay(1000);
        }

        // The recording's last buffered samples reach the file before the stop
        await Task.Delay(1500);
        await toolCheck.StopToolCheckAsync();
        var hits = toolCheck.CurrentMeasurement!.ImpulseList.Count;
        Assert.InRange(hits, 3, 6);

        // Compare takes the recorded check as its reference, as the comparison selection does
        await toolCheck.SetReferenceDataModel((await CutFileOperations.ReadAllFromFileAsync(toolCheck.CurrentDataModel!.FilePath))!);
        Assert.Equal(hits, toolCheck.SelectedComparisonMeasurement!.ImpulseList.Count);

        // The result page's comparison: the same hits are accepted
        var (resultX, resultY) = toolCheck.CurrentMeasurement.CalculateDeviationValue(toolCheck.SelectedComparisonMeasurement);
        Assert.True((resultX + resultY) / 2 > ToolCheckSettings.ResultAcceptanceThreshold, $"{resultX} {resultY}");

        await tool.DisconnectAsync();
    }

    [Fact]
    public async Task ACheckStoppedAgainstAReferenceIsSavedWhenTheStopReturns()
    {
        var forceFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "force.txt");
        await TheProgram.WriteForceAsync(forceFile, "0 0");
        var (app, tool) = await TheProgram.ConnectStandInAsync(forceFile);
        await using var _ = app;
        var toolCheck = app.Services.GetRequiredService<ToolCheckModule>();

        // A first check becomes the reference, a second is stopped against it with the metadata form's tool name
        await toolCheck.StartToolCheckAsync();
        await Task.Delay(1500);
        await toolCheck.StopToolCheckAsync();
        await toolCheck.SetReferenceDataModel((await CutFileOperations.ReadAllFromFileAsync(toolCheck.CurrentDataModel!.FilePath))!);
        await toolCheck.StartToolCheckAsync();
        await Task.Delay(1500);
        toolCheck.CurrentMetadata = new MeasurementMetadataModel { ToolName = "Checked tool" };
        await toolCheck.StopToolCheckAsync();

        Assert.Null(toolCheck.CurrentDataModel);
        var record = app.Services.GetRequiredService<IRecordDatabase>().GetRecordingIndexes().Single(r => r.CustomerToolName == "Checked tool");
        Assert.Equal("Checked tool", (await CutFileOperations.ReadAllFromFileAsync(record.Path))!.Process.CustomerToolName);

        await tool.DisconnectAsync();
    }
}
