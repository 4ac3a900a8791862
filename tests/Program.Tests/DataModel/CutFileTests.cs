/*
 * Records a DataSource with DataModelRecorder into a cut file in a temporary folder, then reads it
 * back with CutFileOperations. The cases check metadata and samples, the upgrade of an older
 * version on reading, the skipping of a data type id the file lacks, and the exception for a
 * truncated file. Each test instance gets its own folder, which Dispose deletes.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;

namespace Program.Tests.DataModel;

public class CutFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("cutfiles").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // Records a data source the way DataModelRecorderService does and writes the cut file.
    private async Task<(BrameNiaDataModel Model, DataDescription Description)> RecordAsync(string fileName, params double[] values)
    {
        var source = new DataSource<double>();
        var description = DataDescription.CreateNew();
        description.Description = "Bending";
        description.UnitOfMeasurement = "Nm";
        description.Classification = DataClassification.Processed;
        description.ElectronicSourceDeviceIds = ["sensor-1"];
        var dataModel = BrameNiaDataModel.CreateNew();
        dataModel.Name = fileName;
        dataModel.Process.PartNumber = "P-42";
        dataModel.PointsOfInterests.Add(new PointOfInterest { Name = "peak", StorageTimestamp = TimeSpan.FromMilliseconds(20) });

        var recorder = new DataModelRecorder();
        await recorder.StartRecordAsync(folder, fileName, dataModel,
            new DataSourceDescriptionBundle { Description = description, DataSource = new(() => new RecordingSource(source, description)) });
        for (var i = 0; i < values.Length; i++)
        {
            // Sample i gets the timestamp 10 ms × (i + 1): 10, 20 and 30 ms for three values.
            source.AddData(values[i], TimeSpan.FromMilliseconds(10 * (i + 1)).Ticks);
        }

        // Stopping the recording writes the file as fileName.cut in the folder, the path the tests
        // read back.
        await recorder.StopRecordAsync(_ => Task.CompletedTask);
        return (dataModel, description);
    }

    [Fact]
    public async Task RecordedDataModelLoadsWithTheSamePointsAndMetadata()
    {
        var (recorded, description) = await RecordAsync("cut", 1.5, -2.25, 3);

        var loaded = await CutFileOperations.ReadAllFromFileAsync(Path.Combine(folder, "cut.cut"));

        Assert.NotNull(loaded);
        Assert.Equal(recorded.Id, loaded.Id);
        Assert.Equal("P-42", loaded.Process.PartNumber);
        var loadedDescription = Assert.Single(loaded.DataDescriptions);
        Assert.Equal((description.DataSeriesId, "Bending", "Nm", 3), (loadedDescription.DataSeriesId, loadedDescription.Description, loadedDescription.UnitOfMeasurement, loadedDescription.NumberOfSamples));
        Assert.Equal(["sensor-1"], loadedDescription.ElectronicSourceDeviceIds);
        // The raw series read from the file equals the one held by the recorded model.
        Assert.Equal(await recorded.DataSeries[description.DataSeriesId!.Value].Value, await loaded.DataSeries[description.DataSeriesId.Value].Value);
        var (_, aligned) = await loaded.GetDataSeriesValuesByIdAsync(description.DataSeriesId.Value);
        // Aligned values count from the first sample: 10, 20 and 30 ms become 0, 10 and 20 ms.
        Assert.Equal([new(TimeSpan.Zero, 1.5), new(TimeSpan.FromMilliseconds(10), -2.25), new(TimeSpan.FromMilliseconds(20), 3d)], aligned);
        // The point of interest stored at 20 ms reads back as 10 ms, shifted by the same 10 ms as
        // the samples.
        Assert.Equal(TimeSpan.FromMilliseconds(10), Assert.Single(loaded.PointsOfInterests).Timestamp);
    }

    [Fact]
    public async Task OlderVersionIsUpgradedAndWrittenAgain()
    {
        var (recorded, description) = await RecordAsync("old", 7);
        // Saving with version 2 gives a file older than CurrentVersion.
        recorded.Version = 2;
        await recorded.SaveAsync();

        var loaded = await CutFileOperations.ReadAllFromFileAsync(recorded.FilePath);
        // The first read upgrades the file and writes it again, so the second read finds nothing
        // to convert and still holds the sample 7.
        var reloaded = await CutFileOperations.ReadAllFromFileAsync(recorded.FilePath);

        Assert.Equal(BrameNiaDataModel.CurrentVersion, loaded!.Version);
        Assert.False(reloaded!.NeedsConverting);
        Assert.Equal(7d, Assert.Single(await reloaded.DataSeries[description.DataSeriesId!.Value].Value).Values[0]);
    }

    [Fact]
    public async Task DataTypeMissingFromTheFileIsSkippedWhenReadingSeries()
    {
        var (recorded, description) = await RecordAsync("some", 1, 2);
        var dataTypeId = Guid.NewGuid().ToString();
        // The data type id is set after recording and saved into the file.
        description.DataTypeId = Guid.Parse(dataTypeId);
        await recorded.SaveAsync();

        // Asks for a random id the file lacks and for the saved one, with 10 as the second
        // argument; only the saved id comes back.
        var series = await CutFileOperations.ReadSimpleFirstSpecificFromFileAsync(recorded.FilePath, 10, Guid.NewGuid().ToString(), dataTypeId);

        Assert.Equal(dataTypeId, Assert.Single(series).Key);
    }

    [Fact]
    public async Task DamagedFileThrowsCutFileFormatException()
    {
        var (recorded, _) = await RecordAsync("damaged", 1, 2);
        var bytes = await File.ReadAllBytesAsync(recorded.FilePath);
        // Cutting the file to half its bytes makes reading its metadata throw
        // CutFileFormatException.
        await File.WriteAllBytesAsync(recorded.FilePath, bytes[..(bytes.Length / 2)]);

        await Assert.ThrowsAsync<CutFileFormatException>(() => CutFileOperations.ReadMetadataFromFileAsync(recorded.FilePath));
    }
}
