/*
 * Tests of the report viewer and the services around it, in a bUnit context that holds the app's
 * registrations and the few mocks its host adds. Every test first writes a small cut file with
 * RecordAsync into its own temporary folder. It then renders the report and checks the series
 * handed to the mocked graph script, or exports to Excel, or selects or generates a reference cut,
 * or crops. xUnit makes a new instance for each test, so each test gets a fresh context, storage
 * folder and graph module mock, and DisposeAsync releases the context.
 */
using System.Globalization;
using System.Text.Json;
using Bunit;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Processing;

namespace Program.Tests.Pages;

public class ReportViewerTests : IAsyncDisposable
{
    /// <summary>
    /// Data type id of the deflection series; the graph script receives it with a "0" appended as
    /// the series key.
    /// </summary>
    private const string Deflection = "1b96900f-70d3-4e32-b843-44029f8133a9";
    /// <summary>
    /// Data type id of the chatter series, used the same way.
    /// </summary>
    private const string Chatter = "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63";
    /// <summary>
    /// A new folder for each test instance, so recorded files and databases never meet across
    /// tests.
    /// </summary>
    private readonly string storage = Directory.CreateTempSubdirectory("report").FullName;
    private readonly BunitContext context = new();
    /// <summary>
    /// Mock of the graph script module, whose invocations the tests inspect.
    /// </summary>
    private readonly BunitJSModuleInterop graph;

    // The viewer with the program's registrations and the few that its host adds itself, on a storage folder of its own; the
    // graph script answers that it is initialized. No app is started: the program keeps some databases once per process.
    public ReportViewerTests()
    {
        // In loose mode, script calls that are not set up return defaults instead of failing the
        // render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        graph = context.JSInterop.SetupModule("./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/reportGraph/main.js");
        // The viewer awaits this call; the tests wait for it as the sign that the series have been
        // pushed.
        graph.Setup<bool>("finalizeIncrementalInitialization").SetResult(true);
        AppConfigurator.AddBlazorAppServices(context.Services);
        context.Services.AddSingleton<IStoragePathProvider>(new MockStoragePathProvider(storage));
        context.Services.AddSingleton<ISystemInfoService, MockSystemInfoService>();
        context.Services.AddSingleton<ISessionService, SessionService>();
        context.Services.AddScoped<IExportFileProvider, BrowserExportFileProvider>();
        context.Services.AddSingleton<IAppCulture>(new AppCulture(null) { IsServerContext = true });
        context.Services.AddSingleton<ILocalizer, LanguageResource<Resource>>();
    }

    public async ValueTask DisposeAsync() => await context.DisposeAsync();

    // A cut file with a deflection series every 10 ms and a chatter series every 20 ms, as the recorder writes it.
    private async Task<string> RecordAsync()
    {
        var deflection = new DataSource<double>();
        var chatter = new DataSource<double>();
        // Describes one processed series by type id and name, and hands the recorder a lazily made
        // RecordingSource over it.
        DataSourceDescriptionBundle Bundle(DataSource<double> source, string dataTypeId, string name)
        {
            var description = DataDescription.CreateNew();
            description.DataTypeId = Guid.Parse(dataTypeId);
            description.Description = name;
            description.Classification = DataClassification.Processed;
            return new DataSourceDescriptionBundle { Description = description, DataSource = new(() => new RecordingSource(source, description)) };
        }

        var recorder = new DataModelRecorder();
        await recorder.StartRecordAsync(storage, "cut", BrameNiaDataModel.CreateNew(),
            Bundle(deflection, Deflection, "Deflection"), Bundle(chatter, Chatter, "Chatter"));
        // Deflection is sampled at 10, 20 and 30 ms; chatter only for i = 0 and 2, giving 0 at 10
        // ms and 20 at 30 ms.
        double[] values = [1.5, -2.25, 3];
        for (var i = 0; i < values.Length; i++)
        {
            deflection.AddData(values[i], TimeSpan.FromMilliseconds(10 * (i + 1)).Ticks);
            if (i % 2 == 0)
                chatter.AddData(10 * i, TimeSpan.FromMilliseconds(10 * (i + 1)).Ticks);
        }
        // Stopping the recorder completes the file before the tests read it.
        await recorder.StopRecordAsync(_ => Task.CompletedTask);
        // The recorder names the file after the given name with a .cut extension.
        return Path.Combine(storage, "cut.cut");
    }

    [Fact]
    public async Task ReportOfACutFileHandsEachSeriesToTheGraphScript()
    {
        var path = await RecordAsync();
        // ReportURL is the path of the cut file on disk.
        var report = context.Render<ReportModalLoader>(parameters => parameters.Add(p => p.ReportURL, path));
        // Loading runs asynchronously, so the test waits for the graph's final call for up to ten
        // seconds.
        report.WaitForAssertion(() => graph.VerifyInvoke("finalizeIncrementalInitialization"), TimeSpan.FromSeconds(10));

        // Each push carries a stream reference over a MemoryStream of JSON; the series are keyed
        // by their dataTypeId.
        var pushed = graph.Invocations["pushDataSeriesFromStream"]
            .Select(invocation => JsonDocument.Parse(((MemoryStream)((DotNetStreamReference)invocation.Arguments[0]!).Stream).ToArray()).RootElement)
            .ToDictionary(series => series.GetProperty("dataTypeId").GetString()!,
                series => series.GetProperty("dataPoints").EnumerateArray().Select(p => (p.GetProperty("time").GetInt64(), p.GetProperty("value").GetDouble())).ToList());

        // Times start at the first sample, taken at 10 ms: 10, 20 and 30 ms become 0, 10 and 20.
        Assert.Equal([(0L, 1.5), (10L, -2.25), (20L, 3d)], pushed[Deflection + "0"]);
        // Chatter's samples at 10 and 30 ms become 0 and 20 on the same shifted scale.
        Assert.Equal([(0L, 0d), (20L, 20d)], pushed[Chatter + "0"]);
    }

    [Fact]
    public async Task ExcelExportHoldsTheSeriesOnOneTimeAxis()
    {
        // As ReportViewer.ExportModel calls it, with the processed series of the cut file
        var dataModel = (await CutFileOperations.ReadAllFromFileAsync(await RecordAsync()))!;
        var descriptions = dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Processed).ToArray();
        // The four progress reporters are not observed here.
        await SheetML.WriteDataToFileAsync(dataModel, storage, "cut.xlsx", descriptions, new Progress<double>(), new Progress<double>(), new Progress<double>(), new Progress<double>());

        var file = Path.Combine(storage, "cut.xlsx");
        using var document = SpreadsheetDocument.Open(file, false);
        var workbook = document.WorkbookPart!;
        // The series are on the sheet named "Data"; string cells hold indexes into the shared
        // string table, which are resolved to their text.
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single(s => s.Name == "Data");
        var strings = workbook.SharedStringTablePart!.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToList();
        var rows = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet.Descendants<Row>()
            .Select(row => row.Elements<Cell>().Select(c => c.DataType?.Value == CellValues.SharedString ? strings[int.Parse(c.InnerText)] : c.InnerText).ToList())
            .ToList();

        // The header row holds the time column, then one column for each description in the order
        // given.
        Assert.Equal(["TotalSeconds", "Deflection", "Chatter"], rows[0]);
        // Chatter has no sample at 0.01 s, yet its row holds 10, midway between its 0 and 20.
        // Values go through double parsing so that number formatting does not matter.
        Assert.Equal([["0", "1.5", "0"], ["0.01", "-2.25", "10"], ["0.02", "3", "20"]],
            rows.Skip(1).Select(r => r.Select(v => double.Parse(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).ToList()));
    }

    [Fact]
    public async Task RemovingTheReferenceCutClearsTheShownReferenceName()
    {
        // A cut of the record database whose reference is another cut there, as the report viewer shows it
        var database = context.Services.GetRequiredService<IRecordDatabase>();
        var reference = BrameNiaDataModel.CreateNew();
        reference.Process.PartNumber = "Reference part";
        await database.UpsertDataModelAsync(reference);
        var cut = (await CutFileOperations.ReadAllFromFileAsync(await RecordAsync()))!;
        // The cut refers to the reference by id only; the selector looks the name up in the
        // database.
        cut.ReferenceDataModelId = reference.Id;
        await database.UpsertDataModelAsync(cut);

        var selector = context.Render<ReferenceCutSelector>(parameters => parameters.Add(p => p.DataModel, cut));
        // The field shows the reference's part number.
        Assert.Equal("Reference part", selector.Find("input").GetAttribute("value"));

        // The first button removes the reference. That runs asynchronously, so the test waits for
        // the id to clear.
        selector.FindAll("button")[0].Click();
        selector.WaitForAssertion(() => Assert.Null(cut.ReferenceDataModelId), TimeSpan.FromSeconds(10));
        // With no reference, the field has no value attribute at all.
        Assert.Null(selector.Find("input").GetAttribute("value"));
    }

    [Fact]
    public async Task AReferenceLeavesTheProcessOfItsSourceCutAsItWas()
    {
        var cut = (await CutFileOperations.ReadAllFromFileAsync(await RecordAsync()))!;
        cut.Process.PartNumber = "Part 7";
        // Returns the path of the reference cut file it wrote into the folder.
        var path = await context.Services.GetRequiredService<ReferenceCutProcessor>().GenerateReferenceCutFileFromDataModelsAsync([cut], storage);

        // The source cut's process keeps its part number and gets no component name.
        Assert.Equal("Part 7", cut.Process.PartNumber);
        Assert.Null(cut.Process.ComponentName);
        // The reference's own process carries the part number with "Ref " in front.
        Assert.Equal("Ref Part 7", (await CutFileOperations.ReadAllFromFileAsync(path))!.Process.PartNumber);
    }

    [Fact]
    public async Task ACropThatCannotBeSavedShowsTheReportAgainAndSaysSo()
    {
        var path = await RecordAsync();
        var messages = new List<string>();
        // Collects every notification message, so the failure can be checked by its text.
        context.Services.GetRequiredService<INotificationService>().NotificationEvent += (_, e) => messages.Add(e.NotificationInstance.Message);
        var report = context.Render<ReportModalLoader>(parameters => parameters.Add(p => p.ReportURL, path));
        report.WaitForAssertion(() => graph.VerifyInvoke("finalizeIncrementalInitialization"), TimeSpan.FromSeconds(10));

        // A folder where the cut file was: the cropped cut file cannot be written
        File.Delete(path);
        // A directory at the cut file's path makes writing the cropped file fail.
        Directory.CreateDirectory(path);
        var viewer = report.FindComponent<ReportViewer>();
        // Crops the span from 0 to 15 ms, as the viewer's crop event would.
        await report.InvokeAsync(() => viewer.Instance.CropEvent.InvokeAsync((TimeSpan.Zero, TimeSpan.FromMilliseconds(15))));

        // The failure is reported through a notification whose message starts with "Report
        // cropping".
        report.WaitForAssertion(() => Assert.Contains(messages, m => m.StartsWith("Report cropping")), TimeSpan.FromSeconds(10));
        // Afterwards exactly one viewer is shown again.
        report.WaitForAssertion(() => Assert.Single(report.FindComponents<ReportViewer>()), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AReferenceOfACutWithRawChannelsHoldsItsProcessedSeries()
    {
        // The chatter series as a raw channel of the deflection's type, as a tool's raw channels share one type id
        var cut = (await CutFileOperations.ReadAllFromFileAsync(await RecordAsync()))!;
        // Chatter is made into a raw channel that shares the deflection's type id.
        var raw = cut.DataDescriptions.Single(d => d.Description == "Chatter");
        raw.Classification = DataClassification.Raw;
        raw.DataTypeId = Guid.Parse(Deflection);
        var path = await context.Services.GetRequiredService<ReferenceCutProcessor>().GenerateReferenceCutFileFromDataModelsAsync([cut], storage);

        var reference = (await CutFileOperations.ReadAllFromFileAsync(path))!;
        // Only the processed Deflection series gets a mean and a standard deviation; the raw
        // channel adds none.
        Assert.Equal(["Deflection_Mean", "Deflection_Std"], reference.DataDescriptions.Select(d => d.Description).Where(d => d!.EndsWith("_Mean") || d.EndsWith("_Std")));
    }
}
