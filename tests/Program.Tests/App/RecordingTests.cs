using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

namespace Program.Tests.App;

[Collection("The program")]
public class RecordingTests
{
    [Fact]
    public async Task ARecordingOfTheStandInToolIsSavedAndItsPointsOfInterestLieInsideIt()
    {
        // No force file: the stand-in tool cuts every 20 s
        var (app, tool) = await TheProgram.ConnectStandInAsync();
        await using var _ = app;

        // Started once the pre-recording buffer is full, stopped as the page's RecordingController does; the recording
        // spans cuts and the clock reading that the tool's watchdog makes a minute after the connection (the clock
        // points map the tool's time to the host's)
        var recorder = app.Services.GetRequiredService<IDataModelRecorderService>();
        await Task.Delay(TimeSpan.FromSeconds(10));
        await recorder.StartRecordingAsync(tool, "39ff70e3-2a5d-401c-b695-dbf450909640");
        await Task.Delay(TimeSpan.FromSeconds(55));
        // The page's save dialog takes the stopped recording from the pending queue and, when a dialog is already open,
        // writes it at once: the recorder's own writes of the file are done by then
        FileStream? takenBySaveDialog = null;
        using var saveDialog = app.Services.GetRequiredService<PendingRecordingInputService>().PendingInputObservable
            .Subscribe(pending => takenBySaveDialog = File.Open(pending.dataModel.FilePath, FileMode.Open, FileAccess.ReadWrite));
        var recording = await recorder.StopRecordingAsync(Guid.NewGuid(), true, false);
        takenBySaveDialog!.Dispose();
        await tool.DisconnectAsync();

        var opened = await SilentToolsDataModelExtensions.LoadDataModelFromFileAsync(recording.FilePath);
        Assert.NotNull(opened);
        var span = opened.Process.EndTime!.Value - opened.Process.StartTime!.Value;

        // Each point of interest lies inside the recording: in the report's time, and in the time it happened (a buffered
        // sample may precede the start by a little)
        Assert.NotEmpty(opened.PointsOfInterests);
        foreach (var pointOfInterest in opened.PointsOfInterests)
        {
            Assert.InRange(pointOfInterest.Timestamp!.Value, TimeSpan.Zero, span);
            Assert.InRange(opened.GlobalReferenceTime!.Value + pointOfInterest.StorageTimestamp!.Value, opened.Process.StartTime.Value.AddSeconds(-1), opened.Process.EndTime.Value);
        }
    }
}
