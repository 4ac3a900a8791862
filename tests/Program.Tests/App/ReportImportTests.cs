/*
 * Drives the report list's import menu and a purpose converter row through bUnit, with the running
 * program's services behind them. The first test saves a new cut file and lets the import dialog
 * return it. It then expects one record index pointing to a copy under the storage's data folder.
 * The second stores a cut with a purpose and part number, clicks the purpose cell, and waits for
 * the file to be rewritten.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Convert;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class ReportImportTests
{
    // The files the user picks in the import dialog
    private class PickedFiles(string path) : IImportFileProvider
    {
        /// <summary>
        /// The requested extensions are ignored; the single pair holds the file name and a stream
        /// opened for reading, which the caller gets.
        /// </summary>
        public Task<IEnumerable<KeyValuePair<string, Stream>>> ImportFilesAsNamedStreamsAsync(params string[] fileExtensions) =>
            Task.FromResult<IEnumerable<KeyValuePair<string, Stream>>>([new(Path.GetFileName(path), File.OpenRead(path))]);
    }

    [Fact]
    public async Task ImportedCutFileLandsInTheStoreAndOpens()
    {
        var cut = BrameNiaDataModel.CreateNew();
        cut.Name = "imported";
        cut.FilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "imported.cut");
        Assert.Equal(DataModelSaveResult.Ok, await cut.SaveAsync());

        var storagePath = Directory.CreateTempSubdirectory().FullName;
        await using var app = CreateApp(storagePath);
        using var context = CreateContext(app);
        // bUnit looks in its own services before the app's fallback provider, so the page receives
        // this provider instead of the program's.
        context.Services.AddSingleton<IImportFileProvider>(new PickedFiles(cut.FilePath));

        // Import in the report list's menu
        var list = context.Render<ReportList>();
        list.FindAll("span.material-icons").Single(icon => icon.TextContent.Trim() == "more_vert").Click();
        // The menu must contain exactly one button whose icon text is import, or Single throws.
        list.FindAll("li button").Single(button => button.QuerySelector(".material-icons")?.TextContent == "import").Click();

        var stored = Path.Combine(storagePath, "data", "imported.cut");
        var records = app.Services.GetRequiredService<IRecordDatabase>();
        // The import runs after the click returns, hence the wait of up to 30 s for the index.
        list.WaitForAssertion(() => Assert.Single(records.GetRecordingIndexes()), TimeSpan.FromSeconds(30));
        var record = records.GetRecordingIndexes().Single();
        Assert.Equal((cut.Id, stored), (record.CutId, record.Path));
        // The stored copy is read back to show it opens with the same cut id.
        Assert.Equal(cut.Id, (await CutFileOperations.ReadAllFromFileAsync(record.Path))!.Id);
    }

    [Fact]
    public async Task ClickingTheActivePurposeAgainKeepsThePartNumber()
    {
        var product = Guid.Parse("39ff70e3-2a5d-401c-b695-dbf450909640");
        var cut = BrameNiaDataModel.CreateNew();
        cut.PurposeId = product;
        cut.Process.PartNumber = "P-4711";
        cut.FilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "part.cut");
        Assert.Equal(DataModelSaveResult.Ok, await cut.SaveAsync());

        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var context = CreateContext(app);
        var records = app.Services.GetRequiredService<IRecordDatabase>();
        await records.UpsertDataModelAsync(cut);

        // The product purpose's radio in the purpose converter's row of the record, clicked once more
        var row = context.Render<CutFilePurposeConverter_ListElement>(p => p.Add(e => e.Record, records.GetRecordingIndex(cut)));
        // The write time is taken before the click so the wait below can detect the rewrite.
        var written = File.GetLastWriteTimeUtc(cut.FilePath);
        row.FindAll("td")[3].Click();

        row.WaitForAssertion(() => Assert.NotEqual(written, File.GetLastWriteTimeUtc(cut.FilePath)), TimeSpan.FromSeconds(30));
        // The file is rewritten, yet the part number survives the repeated click.
        Assert.Equal("P-4711", (await CutFileOperations.ReadAllFromFileAsync(cut.FilePath))!.Process.PartNumber);
    }
}
