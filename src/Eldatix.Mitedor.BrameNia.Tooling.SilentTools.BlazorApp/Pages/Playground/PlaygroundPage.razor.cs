/*
 * A developer test page, built from hand-written render tree code, that shows content only when
 * the development settings enable it. Its tiles hold buttons that switch development pages on and
 * off, restart the app, send test notifications, record data from the current tool, download
 * snapshot files for each sensor, and drive a gauge from the tool's load stream or from a local
 * signal generator. A recording picked in the report list modal becomes the working data model for
 * the export and image actions. Render methods read page fields that the handlers change, and a
 * handler asks for a rerender when what it changes is shown. Tool events are hooked in
 * OnInitialized and unhooked in Dispose, which also stops the generator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Generators;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground;

[Route("/playground/primary")]
public class PlaygroundPage : SubscribingComponent
{
    /// <summary>
    /// Set by the reference capture in BuildPageContent, so it stays null until the first render;
    /// callers use ?. for that reason.
    /// </summary>
    private ReportListModal? ReportModal;

    private bool includeRaw = false;
    /// <summary>
    /// Bound two-way to the radio group in BuildRecordingTools. It takes the values 0 to 3 listed
    /// in BuildRawDataExportOptions and is handed unchanged to the Excel export.
    /// </summary>
    private int rawDataExportMode;

    /// <summary>
    /// Flipped by the "Tester" toggle and passed to the report list modal as IsToolCheckModeActive
    /// on every render.
    /// </summary>
    private bool isTesterList = false;
    private bool _isRecording;

    /// <summary>
    /// Captured reference to the modal whose body is BuildRemoveImageList; the "Remove" button
    /// opens it.
    /// </summary>
    private ModalGeneric? RemoveImageModal;

    /// <summary>
    /// True while GetSnapshots runs and shown as the button's working state; every exit path of
    /// GetSnapshots sets it back to false.
    /// </summary>
    private bool isWorking;
    /// <summary>
    /// Stays null until the first snapshot run, so the div that shows it renders no text before
    /// then.
    /// </summary>
    private string? tempPath;

    /// <summary>
    /// Built lazily on the first generator start and reused afterwards, so toggling the graph does
    /// not build a new Select pipeline each time.
    /// </summary>
    private ISingleDataSource<double>? converterSource;
    /// <summary>
    /// True whenever passthroughSource has an input attached, whether that input is the tool's load
    /// stream or the generator.
    /// </summary>
    private bool isTestDataSourceRunning;
    /// <summary>
    /// The tool whose StateChanged was hooked, kept so that Dispose unhooks that same instance even
    /// if CurrentTool has changed since.
    /// </summary>
    private IToolRepresentation? subscribedTool;

    /// <summary>
    /// Local signal generator that feeds the gauge when the current tool is not a load source.
    /// </summary>
    private readonly SineWithNoise testDataSource = new SineWithNoise(60.0, 1);
    /// <summary>
    /// The single observable the GraphTest gauge is bound to; UpdateGraph only swaps its Input, so
    /// the gauge component never has to be rebound.
    /// </summary>
    private readonly PassThrough<double> passthroughSource = new PassThrough<double>();

    [Inject]
    private IStoragePathProvider StoragePathProvider { get; set; } = default!;

    [Inject]
    private ICurrentToolService CurrentToolService { get; set; } = default!;

    [Inject]
    private IDataModelRecorderService RecorderService { get; set; } = default!;

    /// <summary>
    /// Resolved by the "Scoped" service key, so the notifications go through that keyed
    /// registration.
    /// </summary>
    [Inject(Key = "Scoped")]
    private INotificationService ScopedNotificationService { get; set; } = default!;

    [Inject]
    private IAppRestartService AppRestartService { get; set; } = default!;

    [Inject]
    private ISettingsManager settingsManager { get; set; } = default!;

    [Inject]
    private NavigationManager navigationManager { get; set; } = default!;

    /// <summary>
    /// Read anew on each access, so it follows tool changes; it is null when no tool is current.
    /// </summary>
    private IToolRepresentation? Tool => CurrentToolService.CurrentTool;

    /// <summary>
    /// Stored only in the session-only settings dictionary. The getter returns false when the key
    /// is missing or holds something other than a bool.
    /// </summary>
    private bool IsSkipFirmwareCheck
    {
        get => settingsManager.CustomSessionOnlySettings.TryGetValue("IsSkipFirmwareCheck", out var value)
               && value is bool isSkip
               && isSkip;
        // AddOrUpdate writes the new value whether or not the key already exists.
        set => settingsManager.CustomSessionOnlySettings.AddOrUpdate("IsSkipFirmwareCheck", value, (key, existing) => value);
    }

    private BrameNiaDataModel? _dataModel { get; set; }
    private RecordingIndex? ActiveRecordingIndex { get; set; } = null;

    /// <summary>
    /// The tool-change handler is hooked in every case, but StateChanged is hooked only on the tool
    /// present at init; OnToolChanged itself only rerenders.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        CurrentToolService.CurrentToolChanged += OnToolChanged;

        if (Tool is null)
        {
            return;
        }

        Tool.StateChanged += Tool_OnStateChanged;
        subscribedTool = Tool;
    }

    private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> e)
    {
        // These events come from services outside the render cycle, so the rerender is requested
        // through InvokeAsyncWithCulture and StateHasChanged is not called directly.
        InvokeAsyncWithCulture(StateHasChanged);
    }
    private void Tool_OnStateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> e)
    {
        InvokeAsyncWithCulture(StateHasChanged);

        // Once the tool reaches Ready, CalibrationValues is rebuilt from the strain sensor
        // modules. For example, two strain modules with one calibration of three values each give
        // six doubles.
        if (e.NewValue == ToolRepresentationState.Ready)
        {
            // The cast gives null for other tool kinds, and CalibrationValues then keeps its
            // earlier contents.
            var client = (CurrentToolService.CurrentTool as IRDToolRepresentation<SilentToolsPlusTool>)?
                .ConnectedTool
                ?.Client;

            if (client is not null)
            {
                CalibrationValues = client
                    .ConnectedSensorModules
                    .Values
                    .Where(sm=>sm.SpecificSensorModule is IStrainSource)
                    .SelectMany(ss=>ss.Blob.Container.Calibration)
                    .SelectMany(cs=>cs.Calibration)
                    .ToArray();
            }
        }
    }

    private void OpenDataFolder()
    {
        // Starts the Windows shell's explorer process at the storage base path; the call does not
        // wait for it.
        System.Diagnostics.Process.Start("explorer.exe", StoragePathProvider.BasePath);
    }

    /// <summary>
    /// Acts as a toggle: it stops an active recording, or else starts one for the current tool with
    /// a fixed id string. With no tool and no recording it does nothing.
    /// </summary>
    private async Task TestDataModelRecordingAsync()
    {
        if (RecorderService.IsRecording)
        {
            await RecorderService.StopRecordingAsync(null);
        }
        else if (CurrentToolService.CurrentTool is not null)
        {
            await RecorderService.StartRecordingAsync(CurrentToolService.CurrentTool, "39ff70e3-2a5d-401c-b695-dbf450909640");
        }
    }

    /// <summary>
    /// Sends 19 notifications in total (5 listed, plus 11 and 3 repeats). The same title and
    /// message pairs recur (for example "testing with number 2" 12 times), which exercises how the
    /// notification service handles duplicates.
    /// </summary>
    private void TestNotificationHash()
    {
        var notifications = new List<(string Title, string Message)>
        {
            ("test", "testing with number 1"),
            ("test", "testing with number 2"),
            ("test", "testing with number 3"),
            ("test1", "testing with number 1 - different title"),
            ("test", "testing with number 1"),
        };
        notifications.AddRange(Enumerable.Repeat(("test", "testing with number 2"), 11));
        notifications.AddRange(Enumerable.Repeat(("test", "testing with number 3"), 3));

        foreach (var (title, message) in notifications)
        {
            ScopedNotificationService.Notify(this, title, message, null, NotificationPriority.Info);
        }
    }

    /// <summary>
    /// Closes the modal first and then stores the selection. The data model is loaded only when the
    /// index has a path; otherwise the model loaded earlier stays in _dataModel.
    /// </summary>
    private async void OnSelectHandler(RecordingIndex recordingIndex)
    {
        ReportModal?.Deactivate();
        ActiveRecordingIndex = recordingIndex;
        if (recordingIndex?.Path is not null)
        {
            _dataModel = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);
        }

        // The rerender is needed after the awaited load, because the callback's own render can run
        // before the file has been read.
        await InvokeAsyncWithCulture(StateHasChanged);
    }

    private async void ExportExcel()
    {
        // Runs the export on a thread-pool thread with the export mode chosen at the moment of the
        // click.
        await Task.Run(
                        () => ExcelExport.ExportExcelAsync(this, _dataModel, rawDataExportMode, StoragePathProvider, R, ScopedNotificationService, false));
    }
    private async void ExportCustomFromCode()
    {
        await Task.Run(
            () => ExportCustomFromCodeAsync());
    }
    private async Task FindRepeats()
    { 
        await Task.Run(
            () => ExcelExport.FindRepeatsFromAccelerometer(_dataModel).ConfigureAwait(false));
    }
    /// <summary>
    /// Writes one CSV file for each raw data description of one fixed data type. Each sample
    /// becomes a line with its timestamp ticks followed by its values, separated by semicolons; for
    /// example, values 1.2 and -0.5 give "ticks;1.2;-0.5". Doubles are appended with the current
    /// culture's formatting. It does nothing when no recording is loaded.
    /// </summary>
    private async Task ExportCustomFromCodeAsync()
    {
        if (_dataModel is null)
        {
            return;
        }

        // Falls back to "CutData_" plus a yyyyMMdd-HHmmss creation stamp. With no creation time
        // either, the name is just "CutData_".
        var fileName =
       _dataModel.ShortFileName
       ?? ("CutData_" + _dataModel.CreationTime?.ToString("yyyyMMdd-HHmmss"));
        var path = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "tmp");

        // Only descriptions classed as Raw and carrying this one fixed type id are exported.
        var accDataDescriptions = _dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Raw
                                                          && d.DataTypeId == Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c")).ToList();

        // Taken once before the loop so that all files from one export share the same hhmmss part.
        // hh is the 12-hour clock.
        var now = DateTime.Now;
        (NotificationProgress notification, IProgress<double>[] progresses, TextWithArguments[] progressInfos) =
            ScopedNotificationService.NotifyProgress(this, R["Common_Exporting"], string.Empty,
                                                          NotificationPriority.Info, accDataDescriptions.Count);
        var g = notification.Id;

        // Labels every entry before any export starts, so the pending series already show their
        // names.
        int i = 0;
        foreach (var d in accDataDescriptions)
        {
            progressInfos[i++].UpdateText(d.Description);
        }

        // i is reset so that the second loop walks the same slots again.
        i = 0;
        foreach (DataDescription accRawDataDescription in accDataDescriptions)
        {
            // Update the name of the description that is being exported.
            progressInfos[i].UpdateText(accRawDataDescription.Description);

            var accRawData = _dataModel.DataSeries
                .Where(ds => ds.Key == accRawDataDescription.DataSeriesId.GetValueOrDefault())
                .FirstOrDefault();

            // The series data is awaited here, so the series are read one after another, not in
            // parallel.
            var data = await accRawData.Value.Value;

            var step = accRawDataDescription.NumberOfSamples.GetValueOrDefault(1);

            StringBuilder stringBuilder = new StringBuilder();
            string separator = ";";

            foreach (var sample in data)
            {
                stringBuilder.Append(sample.Timestamp.Ticks);
                foreach (var value in sample.Values)
                {
                    stringBuilder.Append(separator);
                    stringBuilder.Append(value);
                }
                stringBuilder.AppendLine();
            }

            // An existing file with the same name is overwritten.
            File.WriteAllText(Path.Combine(path, $"{fileName}-{now:hhmmss}-{accRawDataDescription.Description}.csv"), stringBuilder.ToString());
            // Progress is reported as 1 only after the file is written, so each entry jumps
            // straight from pending to done.
            progresses[i++].Report(1);
        }

        // The notification is closed only after all files are written.
        notification.Close();
    }
    private void DataModelProvider_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        this.InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Asks the user for one or more .jpg files and adds each one to the loaded model with fixed
    /// test metadata. The model is then saved once for the whole batch. It does nothing without a
    /// loaded model or when the file request returns null.
    /// </summary>
    private async Task AddImageToCurrentSelectedDataModelAsync()
    {
        if (_dataModel is not null)
        {
            var fileDatas = await ScopedNotificationService.NotifyRequestFileAsync(
                this,
                connectionId: null,
                title: "Open image",
                message: "Please select image to add to data model",
                fileTypes: new[] { ".jpg" },
                isMultiFile: true,
                messageArguments: Array.Empty<object>());
            if (fileDatas is not null)
            {
                foreach (var fileData in fileDatas)
                {
                    // Each file is copied into its own memory stream to get a byte array for
                    // ReadOnlyMemory; the using disposes the stream at the end of each iteration.
                    using var blkDat = new MemoryStream();
                    fileData.FileStream.CopyTo(blkDat);


                    var imageBytes = new ReadOnlyMemory<byte>(blkDat.ToArray());

                    ImageDescription img = ImageDescription.CreateNew();
                    img.ImageFileExtension = Path.GetExtension(fileData.FileName);
                    img.ImageAddedTime = DateTime.UtcNow;
                    // The taken time is set one hour earlier than the added time, so the two
                    // timestamps differ.
                    img.ImageTakenTime = DateTime.UtcNow - TimeSpan.FromHours(1);
                    img.Name = fileData.FileName;
                    img.Description = "Testing a description for this image";
                    img.ImagePurposeId = Guid.Parse("dba8e418-e34a-4f71-a80d-bef365dacd42");

                    _dataModel.AddImage(img, imageBytes);
                }

                // A single save after the loop writes all the added images together.
                await CutFileOperations.SaveAsync(_dataModel);


            }
        }
    }

    /// <summary>
    /// A null argument means the first image of the model. When the model has no images, nothing is
    /// removed.
    /// </summary>
    private async Task DeleteAnImageAsync(ImageDescription? img)
    {
        if (_dataModel is null)
        {
            return;
        }

        img ??= _dataModel.ImageDescriptions.FirstOrDefault();

        if (img is not null)
        {
            await CutFileOperations.RemoveImageAsync(_dataModel, img);
        }
    }

    /// <summary>
    /// Writes every image of the loaded model to the tmp folder and skips images whose bytes come
    /// back null. Names follow {fileName}-{hhmmss}-{imageName}{extension}, with a counter added
    /// when a file of that name already exists.
    /// </summary>
    private async Task ExportAllImagesFromSelectedDataModelAsync()
    {
        if (_dataModel is null)
        {
            return;
        }

        var fileName =
            _dataModel.ShortFileName
            ?? ("CutImage_" + _dataModel.CreationTime?.ToString("yyyyMMdd-HHmmss"));
        var path = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "tmp");

        var now = DateTime.Now;
        foreach (var imageD in _dataModel.ImageDescriptions)
        {
            var blob = await _dataModel.GetImageBytesFromImageDescriptionAsync(imageD);

            if (blob is null)
            {
                continue;
            }

            var imgBytes = blob.Value.ToArray();
            var imageName = Path.GetFileNameWithoutExtension(imageD.Name);

            var fileWithPath = Path.Combine(path, $"{fileName}-{now:hhmmss}-{imageName}{imageD.ImageFileExtension}");
            // The counter starts at 2 and is padded to two digits. If "x-120501-photo.jpg" exists,
            // the loop tries "x-120501-photo-02.jpg", then "-03", and so on; 100 and above print
            // three digits.
            var suffix = 2;
            while (File.Exists(fileWithPath))
            {
                var alternativeName = $"{imageName}-{suffix:00}";
                fileWithPath = Path.Combine(path, $"{fileName}-{now:hhmmss}-{alternativeName}{imageD.ImageFileExtension}");
                suffix++;
            }

            await File.WriteAllBytesAsync(fileWithPath, imgBytes);
        }
    }

    /// <summary>
    /// Unhooks both event handlers, so the services no longer hold on to a disposed page, and then
    /// stops the generator before the base cleanup runs.
    /// </summary>
    public override void Dispose()
    {
        CurrentToolService.CurrentToolChanged -= OnToolChanged;
        if (subscribedTool is not null)
        {
            subscribedTool.StateChanged -= Tool_OnStateChanged;
            subscribedTool = null;
        }
        if (isTestDataSourceRunning)
        {
            // Detaching the input as well means the gauge gets no further values from either
            // source.
            testDataSource.Stop();
            passthroughSource.Input = null;
            isTestDataSourceRunning = false;
        }
        base.Dispose();
    }

    /// <summary>
    /// Reverse lookup: returns the name of the first public static field of SensorDataTypeIds whose
    /// string value equals guid. The comparison is ordinal, so letter case matters. Blank input or
    /// no match gives null.
    /// </summary>
    public static string? GetSensorDataTypeIdName(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid))
        {
            return null;
        }

        var fields = typeof(SensorDataTypeIds).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        foreach (var field in fields)
        {
            var value = (string?)field.GetValue(null);
            if (value == guid)
            {
                return field.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Empty until the tool reaches Ready; after that it holds the flattened calibration values
    /// from Tool_OnStateChanged.
    /// </summary>
    private double[] CalibrationValues { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Clears the playground flag and tells the settings container it was updated. The settings are
    /// persisted only when save is true. NavigateTo with forceLoad reloads the app at the root, and
    /// ContentEnabled then hides this page.
    /// </summary>
    void RemovePlayground(bool save = false)
    {
        var settings = settingsManager.GetSettings<DevelopmentSettings>();

        settings.IsPlaygroundPageEnabled = false;
        (settings as ISettingsContainer)?.OnUpdated();
        if (save) {
            settingsManager.SaveSettings(settings!);
        }
        navigationManager.NavigateTo("/", true);
        return;
    }

    /// <summary>
    /// Enables the beta page flag and saves the settings right away.
    /// </summary>
    void ActivateBetaPage() {
        var settings = settingsManager.GetSettings<DevelopmentSettings>();

        settings.IsBetaPageEnabled = true;
        settingsManager.SaveSettings(settings!);
    }

    /// <summary>
    /// Disables the beta page flag and saves the settings right away.
    /// </summary>
    void DeActivateBetaPage() {
        var settings = settingsManager.GetSettings<DevelopmentSettings>();
        settings.IsBetaPageEnabled = false;
        settingsManager.SaveSettings(settings!);
    }
    /// <summary>
    /// Works only when the tool is Ready and is a load source. It starts or stops strain offset
    /// triggering, whichever flips IsAutoStrainReset, and then rerenders so the toggle shows the
    /// new state.
    /// </summary>
    void ToggleAutoResetStrain() {
        if (Tool?.State != ToolRepresentationState.Ready) return;
        if (Tool is not ILoadSource loadSource) return;

        if (!loadSource.IsAutoStrainReset) {
            loadSource.StartStrainOffsetTriggering();
        } else { 
            loadSource.StopStrainOffsetTriggering();
        }
        
        InvokeAsyncWithCulture(StateHasChanged);
    }
    /// <summary>
    /// Enables the RENRERIA development flag and saves the settings right away.
    /// </summary>
    void ActivateRenreriaPage(MouseEventArgs args)
    {
        var settings = settingsManager.GetSettings<DevelopmentSettings>();

        settings.IsRenreriaDevelopmentEnabled = true;
        settingsManager.SaveSettings(settings!);
    }

    /// <summary>
    /// Disables the RENRERIA development flag and saves the settings right away.
    /// </summary>
    void DeActivateRenreriaPage(MouseEventArgs args)
    {
        var settings = settingsManager.GetSettings<DevelopmentSettings>();
        settings.IsRenreriaDevelopmentEnabled = false;
        settingsManager.SaveSettings(settings!);
    }

    /// <summary>
    /// For each connected sensor module, this refreshes the module information and requests a file
    /// by tool serial number and sensor GUID. Each successful response is saved in the temp folder
    /// as {serial}_{guid}.elsnapsm. Failed responses are skipped without notice.
    /// </summary>
    private async Task GetSnapshots()
    {
        var apiEndPoint = "https://snapshot-api.example/";
        var http = new HttpClient { BaseAddress = new Uri(apiEndPoint) };

        isWorking = true;

        var tool = (CurrentToolService.CurrentTool as IRDToolRepresentation<SilentToolsPlusTool>)?.ConnectedTool;

        if (tool == null)
        {
            isWorking = false;
            return;
        }

        // The serial number is read before the client is checked, and is then used in every
        // request and file name.
        var serialNumber = await tool.GetSerialNumberAsync();

        var device = tool?.Client;

        if (device == null)
        {
            isWorking = false;
            return;
        }

        tempPath = StoragePathProvider.TempPath;

        foreach (var sensorModule in device.ConnectedSensorModules.Values)
        {
            await sensorModule.GetInformationAsync();
            // The "D" format gives the hyphenated 36-character GUID form, which is used in both
            // the query and the file name.
            var sensorGuid = sensorModule.Information.GUID.ToString("D");


            var requestUrl
                = $"/api/BlobStorage/tools/" +
                $"?serialNumber={serialNumber}" +
                $"&sensorGuid={sensorGuid}";

            var response = await http.GetAsync(requestUrl);

            if (response.IsSuccessStatusCode)
            {
                var fileName = $"{serialNumber}_{sensorGuid}.elsnapsm";
                var destinationPath = Path.Combine(tempPath, fileName);

                // FileMode.Create overwrites an earlier download for the same tool and sensor.
                using var myFile = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
                await response.Content.CopyToAsync(myFile);
            }
        }

        isWorking = false;
    }
    /// <summary>
    /// Acts as a toggle. When a source is attached, it stops the generator and detaches the input.
    /// Otherwise it attaches the tool's load stream if the tool is a load source, or else starts
    /// the generator through a +5 offset, so a generator value of 0.3 reaches the gauge as 5.3.
    /// </summary>
    private void UpdateGraph()
    {
        if (isTestDataSourceRunning)
        {
            testDataSource.Stop();
            passthroughSource.Input = null;
            isTestDataSourceRunning = false;
            return;
        }

        var loadSource = CurrentToolService.CurrentTool as ILoadSource;

        if (loadSource != null)
        {
            passthroughSource.Input = loadSource.StreamingData.Load;
        }
        else
        {
            converterSource ??= testDataSource.Select(v => v + 5).ToSingleDataSource();

            passthroughSource.Input = converterSource;
            testDataSource.Start(new double[] { 0.1 }, new double[] { 5 }, 0.0);
        }

        isTestDataSourceRunning = true;
    }

    /// <summary>
    /// The whole page is wrapped in ContentEnabled, gated on IsPlaygroundPageEnabled; an unset flag
    /// counts as false through GetValueOrDefault.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContentEnabled>(0);
        builder.AddComponentParameter(1, "IsContentEnabledFunc", new Func<DevelopmentSettings, bool>(ds => ds.IsPlaygroundPageEnabled.GetValueOrDefault()));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed literals for each call site, so the renderer's diff matches the
    /// same frames across renders. Layout comes from the grid CSS classes on each tile.
    /// </summary>
    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "Title", "Captains corner");
        builder.AddComponentParameter(2, "CssClass", "grs-1 gre-7 gcs-1 gce-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildCaptainsCorner);
        builder.CloseComponent();

        builder.OpenComponent<Tile>(4);
        builder.AddComponentParameter(5, "CssClass", "grs-7 gre-11 gcs-1 gce-4");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildRecordingTools);
        builder.CloseComponent();

        builder.OpenComponent<Tile>(7);
        builder.AddComponentParameter(8, "CssClass", "grs-11 gre-end gcs-1 gce-4");
        builder.AddComponentParameter(9, "Title", "Toggle");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildToggleTile);
        builder.CloseComponent();

        builder.OpenComponent<MachineSignals>(11);
        builder.AddComponentParameter(12, "CssClass", "grs-1 gre-6 gcs-4 gce-9");
        builder.CloseComponent();

        builder.OpenComponent<ToolStuff>(13);
        builder.AddComponentParameter(14, "CssClass", "grs-6 gre-13 gcs-4 gce-9");
        builder.CloseComponent();

        builder.OpenComponent<ReportListModal>(15);
        builder.AddComponentParameter(16, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, OnSelectHandler));
        builder.AddComponentParameter(17, "IsToolCheckModeActive", isTesterList);
        // The capture assigns ReportModal, which OnSelectHandler and the recording tile's button
        // use.
        builder.AddComponentReferenceCapture(18, component => ReportModal = (ReportListModal)component);
        builder.CloseComponent();

        builder.OpenComponent<Tile>(19);
        builder.AddComponentParameter(20, "Title", "GraphTest");
        builder.AddComponentParameter(21, "CssClass", "grs-1 gre-13 gcs-9 gce-13");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)BuildGraphTest);
        builder.CloseComponent();

        builder.OpenComponent<ModalGeneric>(23);
        builder.AddComponentParameter(24, "TextTitle", "Remove Image");
        builder.AddComponentParameter(25, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(26, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(27, "ModalSize", ModalSize.Large);
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)BuildRemoveImageList);
        builder.AddComponentReferenceCapture(29, component => RemoveImageModal = (ModalGeneric)component);
        builder.CloseComponent();
    }

    private void BuildCaptainsCorner(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "my-3 d-grid control-button-grid");
        AddButton(builder, 2, "grs-1 gcs-1", "folder", ButtonColor.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenDataFolder), "Open data folder");
        AddButton(builder, 3, "grs-2 gcs-1", "admin_panel_settings", null,
            EventCallback.Factory.Create<MouseEventArgs>(this, ActivateRenreriaPage), "RENRERIA page");
        AddButton(builder, 4, "grs-2 gcs-2", "delete", ButtonColor.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, DeActivateRenreriaPage), "RENRERIA page");
        AddButton(builder, 5, "grs-3 gcs-1", "admin_panel_settings", null,
            EventCallback.Factory.Create<MouseEventArgs>(this, ActivateBetaPage), "Beta page");
        AddButton(builder, 6, "grs-3 gcs-2", "delete", ButtonColor.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, DeActivateBetaPage), "Beta page");
        AddButton(builder, 7, "grs-4 gcs-1", "delete", ButtonColor.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => RemovePlayground(false)), "Disable Playground");
        AddButton(builder, 8, "grs-4 gcs-2", "delete_forever", ButtonColor.Danger,
            EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => RemovePlayground(true)), "Disable Playground");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "my-3");
        builder.AddContent(11, StoragePathProvider.BasePath);
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "my-1");
        AddButton(builder, 14, null, "dataset", ButtonColor.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, TestDataModelRecordingAsync), "Test data model recording");
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "my-1");
        builder.OpenComponent<Button>(17);
        builder.AddComponentParameter(18, "Icon", "restart_alt");
        builder.AddComponentParameter(19, "Color", ButtonColor.Primary);
        // Clicking calls the restart service directly; the button is disabled when the service
        // reports that it cannot restart.
        builder.AddComponentParameter(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AppRestartService.Restart));
        builder.AddComponentParameter(21, "disabled", !AppRestartService.CanRestart);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Restart server")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "my-1");
        AddButton(builder, 25, null, "dataset", ButtonColor.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, TestNotificationHash), "Test notification hash");
        builder.CloseElement();

        // The snapshot button is rendered only when a tool is current, because GetSnapshots needs
        // a connected tool.
        if (CurrentToolService.CurrentTool is not null)
        {
            builder.OpenElement(26, "div");
            builder.OpenComponent<Button>(27);
            builder.AddComponentParameter(28, "IsWorking", isWorking);
            builder.AddComponentParameter(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetSnapshots));
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Get Snapshots")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddContent(32, tempPath);
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "my-1");
        builder.OpenComponent<InputToggle>(35);
        builder.AddComponentParameter(36, "TextStart", "Skip firmware check");
        // The toggle flips the session setting, and IsActive reads it back on the next render.
        builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create(this, new Action(() => IsSkipFirmwareCheck = !IsSkipFirmwareCheck)));
        builder.AddComponentParameter(38, "IsActive", IsSkipFirmwareCheck);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildRecordingTools(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "input-group gc-span-2");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-control");
        builder.AddContent(4, ActiveRecordingIndex?.Name ?? "-- select recording --");
        builder.CloseElement();
        // The icon is "add" while no recording is selected and "edit" once one is.
        AddButton(builder, 5, null, ActiveRecordingIndex?.Name is null ? "add" : "edit", null,
            new Action(() => ReportModal?.Activate()), "\"Open data folder\"");
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "input-group");
        AddButton(builder, 8, "me-2", "export", ButtonColor.Tertiary,
            EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel), ".xlsx");
        builder.OpenElement(9, "div");
        // InputRadioGroup gets Value, ValueChanged and ValueExpression together, because Blazor
        // input components need ValueExpression.
        builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputRadioGroup<int>>(10);
        builder.AddComponentParameter(11, "Value", rawDataExportMode);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(value => rawDataExportMode = value)));
        builder.AddComponentParameter(13, "ValueExpression", (Expression<Func<int>>)(() => rawDataExportMode));
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)BuildRawDataExportOptions);
        builder.CloseComponent();
        builder.OpenComponent<InputToggle>(15);
        builder.AddComponentParameter(16, "CssClass", "my-1 ms-2");
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, new Action(() => isTesterList = !isTesterList)));
        builder.AddComponentParameter(18, "IsActive", isTesterList);
        builder.AddComponentParameter(19, "TextStart", "Tester");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mt-2");
        AddButton(builder, 22, null, "label", ButtonColor.Tertiary,
            EventCallback.Factory.Create<MouseEventArgs>(this, FindRepeats), "FindRepeats");
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mt-2");
        AddButton(builder, 25, null, "label", ButtonColor.Tertiary,
            EventCallback.Factory.Create<MouseEventArgs>(this, ExportCustomFromCode), "Export custom from code");
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "mt-2");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "input-group");
        builder.AddMarkupContent(30, "<div class=\"form-control\">Image</div>");
        AddButton(builder, 31, null, "add", ButtonColor.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, AddImageToCurrentSelectedDataModelAsync), "Add");
        AddButton(builder, 32, null, "delete", ButtonColor.Danger,
            EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => RemoveImageModal?.Activate())), "Remove");
        AddButton(builder, 33, null, "export", ButtonColor.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, ExportAllImagesFromSelectedDataModelAsync), "Export all");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRawDataExportOptions(RenderTreeBuilder builder)
    {
        // Each Id serves both as the radio's id and as its label's "for", so clicking a label
        // selects its radio. The Value is the number stored in rawDataExportMode.
        var options = new (string Id, int Value, string Label)[]
        {
            ("noraw", 0, "None"),
            ("sheet", 1, "in sheet"),
            ("csv", 2, "in tsv"),
            ("sheet-no-acc-raw", 3, "in sheet (no acc raw)"),
        };

        builder.AddMarkupContent(0, "<div>Rawdata</div>");
        foreach (var (id, value, label) in options)
        {
            // Reusing the same sequence numbers inside the loop is allowed, because each pass
            // emits the same frame structure.
            builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputRadio<int>>(1);
            builder.AddComponentParameter(2, "id", id);
            builder.AddComponentParameter(3, "Value", value);
            builder.CloseComponent();
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "for", id);
            builder.AddContent(6, label);
            builder.CloseElement();
        }
    }

    private void BuildToggleTile(RenderTreeBuilder builder)
    {
        // The toggle is disabled when the tool is not a load source and shows inactive in that
        // case.
        var loadSource = Tool as ILoadSource;

        builder.OpenComponent<InputToggle>(0);
        builder.AddComponentParameter(1, "IsDisabled", loadSource is null);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, ToggleAutoResetStrain));
        builder.AddComponentParameter(3, "IsActive", loadSource?.IsAutoStrainReset ?? false);
        builder.AddComponentParameter(4, "TextStart", "Auto reset strain");
        builder.CloseComponent();
    }

    private void BuildGraphTest(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "m-3");
        builder.OpenComponent<GraphSemiCircular2>(2);
        builder.AddComponentParameter(3, "StrokeWidth", 2.0);
        builder.AddComponentParameter(4, "TotalArcDegrees", 270.0);
        builder.AddComponentParameter(5, "NumberFormat", "F1");
        builder.AddComponentParameter(6, "Unit", "%");
        builder.AddComponentParameter(7, "FontSize", 10.0);
        builder.AddComponentParameter(8, "Color", "var(--sc-fukishia)");
        // Bound to passthroughSource, so the gauge shows whatever input UpdateGraph has attached.
        builder.AddComponentParameter(9, "ValueObservable", (IObservable<double>)passthroughSource);
        builder.AddComponentParameter(10, "InitialMaxValue", 10.0);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        AddButton(builder, 12, null, "dataset", ButtonColor.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, UpdateGraph), "Toggle signal generator");
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-grid w-100 h-100");
        builder.OpenComponent<GraphSemiCircular>(15);
        builder.AddComponentParameter(16, "Value", 0.4);
        builder.AddComponentParameter(17, "StrokeWidth", 0.2);
        builder.AddComponentParameter(18, "Color", "var(--sc-fukishia)");
        builder.AddComponentParameter(19, "MaxValue", 1.0);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows a message when no recording is loaded or the model has no images. Otherwise it renders
    /// one row per image with a delete button.
    /// </summary>
    private void BuildRemoveImageList(RenderTreeBuilder builder)
    {
        if (_dataModel is null)
        {
            builder.AddMarkupContent(0, "<div>Select a recording first.</div>");
            return;
        }

        if (_dataModel.ImageDescriptions.Count < 1)
        {
            builder.AddMarkupContent(1, "<div>No images in datamodel.</div>");
            return;
        }

        foreach (var image in _dataModel.ImageDescriptions)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "input-group");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-control");
            builder.AddContent(6, image.Name);
            builder.CloseElement();
            AddButton(builder, 7, null, "delete", null,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAnImageAsync(image)), "Delete");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// OpenRegion gives the button its own sequence space, so the inner numbers 0 to 5 never clash
    /// with the caller's. Class and Color are left out when null, and onClick accepts either an
    /// EventCallback or a plain delegate.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, string icon, ButtonColor? color, object onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Button>(0);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(1, "class", cssClass);
        }
        builder.AddComponentParameter(2, "Icon", icon);
        if (color is not null)
        {
            builder.AddComponentParameter(3, "Color", color.Value);
        }
        builder.AddComponentParameter(4, "onclick", onClick);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
