/*
 * Backs a playground page that loads a recorded cut file picked from a report list, lets the user
 * tune noise settings, shows a noisy preview, and writes one preview or many noisy replicates.
 * Choosing a file stores it in _dataModel, resets the settings and starts an automatic preview.
 * Each setting handler changes _noiseParameters and restarts a 500 ms one-shot timer, so the
 * preview is only rebuilt once the user stops changing values. The result goes to _previewModel,
 * which falls back to the unmodified source when settings are invalid or generation fails.
 * _isProcessing is set during manual previews and batch generation, and automatic previews are
 * skipped while it is set.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Services;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground;

[Route("/playground/mockCutFile")]
public partial class MockCutFilePage : SubscribingComponent, IDisposable
{
    /// <summary>
    /// Closed as soon as a recording is chosen in OnSelectHandler.
    /// </summary>
    private ReportListModal? ReportListModal;
    /// <summary>
    /// The loaded source model that every preview and replicate is generated from.
    /// </summary>
    private BrameNiaDataModel? _dataModel;
    /// <summary>
    /// What the page shows. When no noisy preview exists this is the same instance as _dataModel,
    /// so setting its FilePath on export also changes the loaded model.
    /// </summary>
    private BrameNiaDataModel? _previewModel;

    [Inject] public required INotificationService NotificationService { get; set; }
    [Inject] public required IStoragePathProvider StoragePathProvider { get; set; }
    [Inject] public required IRecordDatabase RecordDatabase { get; set; }

    /// <summary>
    /// Recomputed at the start of every batch run and read by all of that run's worker tasks.
    /// </summary>
    private string _outputPath = String.Empty;

    /// <summary>
    /// Replaced with a fresh value after every load attempt that does not throw.
    /// </summary>
    private Guid keyId = Guid.NewGuid();
    private NoiseParameters _noiseParameters = new NoiseParameters();
    /// <summary>
    /// Seconds entered in the UI. They are copied into _noiseParameters only by
    /// UpdateNoiseParametersFromUI; a null start becomes zero and a null end becomes a null
    /// TimeRangeEnd.
    /// </summary>
    private double? _timeRangeStartSeconds = 0;
    private double? _timeRangeEndSeconds;
    /// <summary>
    /// Reset to 10 on each load. GenerateMultipleFilesAsync rejects values below 1.
    /// </summary>
    private int _numberOfFilesToGenerate = 10;
    /// <summary>
    /// True while a manual preview or a batch generation runs. TriggerAutoPreviewAsync returns
    /// early while it is set, so slider changes made during a batch start no preview.
    /// </summary>
    private bool _isProcessing = false;
    /// <summary>
    /// True only while AutoPreviewNoiseAsync is running.
    /// </summary>
    private bool _isPreviewProcessing = false;

    /// <summary>
    /// One-shot timer used for debouncing. It is replaced on every trigger, so only the latest
    /// change fires.
    /// </summary>
    private System.Threading.Timer? _previewDebounceTimer;
    private const int PREVIEW_DEBOUNCE_DELAY_MS = 500;
    /// <summary>
    /// Lets a newer trigger or a manual preview stop an automatic preview that is still waiting.
    /// </summary>
    private System.Threading.CancellationTokenSource? _previewCancellationTokenSource;

    public void Dispose()
    {
        _previewDebounceTimer?.Dispose();
        _previewCancellationTokenSource?.Dispose();
    }

    /// <summary>
    /// Exceptions are caught here because they cannot reach a caller. If the index has no path,
    /// _dataModel keeps its previous value, and LoadCutFileAsync then either previews that earlier
    /// model or reports an error when nothing was loaded yet.
    /// </summary>
    private async void OnSelectHandler(RecordingIndex recordingIndex)
    {
        try
        {
            ReportListModal?.Deactivate();
            if (recordingIndex?.Path is not null)
            {
                _dataModel = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);
                // Shows the unmodified data until the first noisy preview arrives.
                _previewModel = _dataModel;
            }

            await LoadCutFileAsync();
            keyId = Guid.NewGuid();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            NotificationService.Notify(this, "Error", $"Failed to load cut file: {ex.Message}");
        }
    }

    /// <summary>
    /// Every load starts from default settings, so values tuned for one file never carry over to
    /// the next.
    /// </summary>
    private async Task LoadCutFileAsync()
    {
        if (_dataModel == null)
        {
            NotificationService.Notify(this, "Error", "Failed to load data model.");
            return;
        }

        // Reset noise parameters and time range
        _noiseParameters = new NoiseParameters();
        _timeRangeStartSeconds = 0;
        _timeRangeEndSeconds = null;
        _numberOfFilesToGenerate = 10;

        await TriggerAutoPreviewAsync();
    }

    private async Task OnNoiseParameterChangedAsync()
    {
        await TriggerAutoPreviewAsync();
    }

    /// <summary>
    /// Cancels and disposes the previous token source and timer, then schedules one preview 500 ms
    /// after this call. For example, three changes made 200 ms apart build a single preview, 500 ms
    /// after the last change.
    /// </summary>
    private async Task TriggerAutoPreviewAsync()
    {
        if (_dataModel == null || _isProcessing)
            return;

        _previewCancellationTokenSource?.Cancel();
        _previewCancellationTokenSource?.Dispose();
        _previewCancellationTokenSource = new System.Threading.CancellationTokenSource();

        _previewDebounceTimer?.Dispose();

        _previewDebounceTimer = new System.Threading.Timer(
            async _ =>
            {
                try
                {
                    // The timer callback runs on a thread-pool thread. InvokeAsync moves the
                    // preview work onto the component's dispatcher before it touches any state.
                    if (!_previewCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        await InvokeAsync(async () =>
                        {
                            // The token source is read when the callback runs, not when the timer
                            // was created.
                            await AutoPreviewNoiseAsync(_previewCancellationTokenSource.Token);
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Failures are shown as warnings and are also marshalled through InvokeAsync,
                    // because the callback is off the dispatcher.
                    await InvokeAsync(() =>
                        NotificationService.Notify(this, "Warning", $"Preview update failed: {ex.Message}"));
                }
            },
            null,
            PREVIEW_DEBOUNCE_DELAY_MS,
            System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Runs without user-facing errors. Invalid settings or a failed generation quietly show the
    /// source data instead, while PreviewNoiseAsync reports the same problems as notifications.
    /// </summary>
    private async Task AutoPreviewNoiseAsync(CancellationToken cancellationToken = default)
    {
        if (_dataModel == null || cancellationToken.IsCancellationRequested)
            return;

        _isPreviewProcessing = true;
        try
        {
            try
            {
                // Renders once first, so the busy flag can appear before the generation work
                // starts.
                await InvokeAsync(StateHasChanged);

                UpdateNoiseParametersFromUI();

                if (!_noiseParameters.Validate().IsValid)
                {
                    _previewModel = _dataModel;
                    return;
                }

                // Checked again after the render, because a newer trigger may have cancelled this
                // run in the meantime.
                if (cancellationToken.IsCancellationRequested)
                    return;

                _previewModel = await NoiseGenerationService.CreatePreviewWithNoiseAsync(_dataModel, _noiseParameters);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                _previewModel = _dataModel;
            }
        }
        finally
        {
            _isPreviewProcessing = false;

            // A cancelled run skips the final render, because the run that replaced it renders its
            // own result.
            if (!cancellationToken.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Manual preview: it cancels any pending automatic preview, blocks new ones through
    /// _isProcessing, and reports validation errors instead of falling back to the source.
    /// </summary>
    private async Task PreviewNoiseAsync()
    {
        if (_dataModel == null)
        {
            NotificationService.Notify(this, "Error", "Please load a ground truth file first.");
            return;
        }

        // Only cancelled here. The next TriggerAutoPreviewAsync disposes this source and replaces
        // it.
        _previewCancellationTokenSource?.Cancel();

        _isProcessing = true;
        try
        {
            try
            {
                await InvokeAsync(StateHasChanged);

                UpdateNoiseParametersFromUI();
                var (isValid, validationMessage) = _noiseParameters.Validate();
                if (!isValid)
                {
                    NotificationService.Notify(this, "Error", validationMessage);
                    return;
                }

                _previewModel = await NoiseGenerationService.CreatePreviewWithNoiseAsync(_dataModel, _noiseParameters);
            }
            catch (Exception ex)
            {
                NotificationService.Notify(this, "Error", $"Failed to generate preview: {ex.Message}");
            }
        }
        finally
        {
            _isProcessing = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OnNoiseStandardDeviationChangedAsync(double value)
    {
        _noiseParameters.NoiseStandardDeviation = value;
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnNoiseAmplitudeChangedAsync(double value)
    {
        _noiseParameters.NoiseAmplitude = value;
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnNoiseOffsetChangedAsync(double value)
    {
        _noiseParameters.NoiseOffset = value;
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnAlgorithmChangedAsync(ChangeEventArgs args)
    {
        if (args.Value is null)
            return;

        // The select value arrives as text. An unparsable value, or the algorithm that is already
        // set, leaves the parameters alone and starts no preview.
        if (Enum.TryParse<NoiseAlgorithm>(args.Value.ToString(), out var parsed) && _noiseParameters.Algorithm != parsed)
        {
            _noiseParameters.Algorithm = parsed;
            await OnNoiseParameterChangedAsync();
        }
    }

    private async Task OnGaussianSigmaChangedAsync(double value)
    {
        // Negative input is clamped, so -0.2 is stored as 0.
        _noiseParameters.GaussianSigma = Math.Max(0d, value);
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnGaussianLengthScaleChangedAsync(double value)
    {
        // Clamped to 1e-6 or more, which keeps the length scale strictly positive.
        _noiseParameters.GaussianLengthScale = Math.Max(1e-6, value);
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnGaussianMeanOffsetChangedAsync(double value)
    {
        _noiseParameters.GaussianMeanOffset = value;
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnRandomWalkStepChangedAsync(double value)
    {
        // Negative step sizes are clamped to 0.
        _noiseParameters.RandomWalkStepStdDev = Math.Max(0d, value);
        await OnNoiseParameterChangedAsync();
    }

    private async Task OnRandomWalkDriftChangedAsync(double value)
    {
        _noiseParameters.RandomWalkDrift = value;
        await OnNoiseParameterChangedAsync();
    }

    /// <summary>
    /// Only restarts the preview. The new seconds reach _noiseParameters through
    /// UpdateNoiseParametersFromUI when the preview runs.
    /// </summary>
    private async Task OnTimeRangeChangedAsync()
    {
        await TriggerAutoPreviewAsync();
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" gives 1.5. Because NumberStyles.Float has no
    /// thousands flag, "1,5" fails and the fallback is returned, and so does null.
    /// </summary>
    private static double ParseDouble(object? value, double fallback)
    {
        if (value is null)
            return fallback;

        return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Writes the currently shown model, noisy or not, to the temp folder as "&lt;source
    /// name&gt;-Noise-yyyyMMdd-HHmmss.cut", using "Preview" when the source has no name.
    /// </summary>
    private async Task ExportPreviewAsync()
    {
        if (_previewModel == null)
        {
            NotificationService.Notify(this, "Error", "No preview to export. Generate a preview first.");
            return;
        }

        try
        {
            var timestamp = $"{_dataModel?.Name ?? "Preview"}-Noise-{DateTime.Now:yyyyMMdd-HHmmss}.cut";
            var filePath = Path.Combine(StoragePathProvider.TempPath, timestamp);

            // SaveAsync receives only the model, so the target path is stored on the model first.
            _previewModel.FilePath = filePath;
            await CutFileOperations.SaveAsync(_previewModel);

            var shouldOpenFolder = await NotificationService.NotifyRequestBoolAsync(
                sender: this,
                connectionId: null,
                title: "Success",
                message: $"Preview exported successfully to {filePath}. Would you like to open the folder?",
                priority: NotificationPriority.CustomerConfirmation,
                trueButtonText: "Open folder",
                falseButtonText: "Close");

            // The folder is opened only when the user agrees and the process runs on Windows.
            if (shouldOpenFolder && System.OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start("explorer.exe", $"\"{StoragePathProvider.TempPath}\"");
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(this, "Error", $"Failed to export preview: {ex.Message}");
        }
    }

    private async Task GenerateMultipleFilesAsync()
    {
        // Resolved before the checks, so it is set even when generation is then rejected.
        _outputPath = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "data");

        if (_dataModel == null)
        {
            NotificationService.Notify(this, "Error", "Please load a ground truth file first.");
            return;
        }

        if (_numberOfFilesToGenerate < 1)
        {
            NotificationService.Notify(this, "Error", "Number of files must be greater than 0.");
            return;
        }

        // The time range fields must be copied in before validating, or the check would see stale
        // time values.
        UpdateNoiseParametersFromUI();
        var (isValid, validationMessage) = _noiseParameters.Validate();
        if (!isValid)
        {
            NotificationService.Notify(this, "Error", validationMessage);
            return;
        }

        _isProcessing = true;
        try
        {
            try
            {
                await InvokeAsync(StateHasChanged);

                var startTime = DateTime.Now;

                var (progress, progresses, progressInfos) = NotificationService.NotifyProgress(
                    this,
                    "Generating Files",
                    $"Generating {_numberOfFilesToGenerate} cut files with noise to database.",
                    priority: NotificationPriority.Info,
                    numberOfProgresses: _numberOfFilesToGenerate);

                // Work runs in sequential batches of at most 10 concurrent tasks. For example, 25
                // files give batches [0,10), [10,20) and [20,25), and each batch is awaited before
                // the next one starts.
                var parallelism = Math.Min(10, _numberOfFilesToGenerate);
                int successCount = 0;

                for (int batchStart = 0; batchStart < _numberOfFilesToGenerate; batchStart += parallelism)
                {
                    var batchEnd = Math.Min(batchStart + parallelism, _numberOfFilesToGenerate);
                    var tasks = new List<Task>();

                    for (int fileIndex = batchStart; fileIndex < batchEnd; fileIndex++)
                    {
                        // A copy per iteration, because the for-loop variable is shared and the
                        // lambdas would otherwise all see its final value.
                        var capturedIndex = fileIndex;

                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                // progressInfos[0] shows what is being generated and
                                // progressInfos[1] shows save results. progresses holds one
                                // reporter per file, indexed by file number.
                                progressInfos[0].UpdateText($"Generating ({capturedIndex + 1}/{_numberOfFilesToGenerate})");

                                // Each task gets its own parameter object, so concurrent tasks
                                // never share or change _noiseParameters. Randomized scaling
                                // applies only when UseRandomTimeRanges is set.
                                var parametersForFile = _noiseParameters.UseRandomTimeRanges
                                    ? CreateRandomizedParameters(_noiseParameters, capturedIndex)
                                    : CloneParameters(_noiseParameters);

                                var noisyModel = await CreateOptimizedDataModelAsync(_dataModel, parametersForFile, capturedIndex + 1);

                                var currentDateTime = DateTime.Now;
                                // The replicate number keeps names unique, because tasks in one
                                // batch often share the same second.
                                var timestamp =
                                    $"{noisyModel.ShortFileName}_{currentDateTime:yyyyMMdd-HHmmss}_Replicate_{capturedIndex + 1}.cut";
                                noisyModel.FilePath = Path.Combine(_outputPath, timestamp);

                                Directory.CreateDirectory(Path.GetDirectoryName(noisyModel.FilePath));
                                await CutFileOperations.SaveAsync(noisyModel);

                                await RecordDatabase.UpsertDataModelAsync(noisyModel);

                                // Tasks finish concurrently, so the counter is incremented
                                // atomically.
                                System.Threading.Interlocked.Increment(ref successCount);
                                progresses[capturedIndex].Report(1);
                                progressInfos[1].UpdateText(
                                    $"Saved to database ({successCount}/{_numberOfFilesToGenerate})");
                            }
                            catch (Exception ex)
                            {
                                // A failed file is reported and excluded from successCount, and
                                // the remaining files still run.
                                progressInfos[1].UpdateText($"Error on file {capturedIndex + 1}: {ex.Message}");
                            }
                        }));
                    }

                    await Task.WhenAll(tasks);
                }

                progress.Close();
                var elapsed = DateTime.Now - startTime;

                // The average uses successful files only. For example, 10 files in 5 s give 500 ms
                // per file.
                NotificationService.Notify(this, "Success", $"Successfully generated and saved {successCount}/{_numberOfFilesToGenerate} {_noiseParameters.Algorithm} cut files to database in {elapsed.TotalSeconds:F1}s. " +
                                                          $"Average: {elapsed.TotalMilliseconds / successCount:F0}ms per file.");
            }
            catch (Exception ex)
            {
                NotificationService.Notify(this, "Error", $"Failed to generate files: {ex.Message}");
            }
        }
        finally
        {
            _isProcessing = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Names the model with a five-digit number, so file 7 becomes "#00007". Tags merge the source
    /// tags with generated ones through a set, so duplicates collapse. For example, WhiteNoise with
    /// sigma 0.05 adds "WN-Sigma-0.0500".
    /// </summary>
    private async Task<BrameNiaDataModel> CreateOptimizedDataModelAsync(BrameNiaDataModel sourceModel, NoiseParameters parameters, int fileNumber)
    {
        var noisyModel = await NoiseGenerationService.CreatePreviewWithNoiseAsync(sourceModel, parameters);

        noisyModel.Name = $"Mock {sourceModel.Name ?? "Data"} #{fileNumber:D5}";
        noisyModel.Description = $"Generated mock data using {parameters.Algorithm} from {sourceModel.Name} (#{sourceModel.Id})";

        var tags = new HashSet<string>(sourceModel.Tags ?? Enumerable.Empty<string>())
        {
            "Mock",
            "Generated",
            $"Algorithm-{parameters.Algorithm}",
            parameters.Algorithm switch
            {
                NoiseAlgorithm.WhiteNoise => FormattableString.Invariant($"WN-Sigma-{parameters.NoiseStandardDeviation:F4}"),
                NoiseAlgorithm.GaussianProcess => FormattableString.Invariant($"GP-Sigma-{parameters.GaussianSigma:F2}"),
                NoiseAlgorithm.RandomWalk => FormattableString.Invariant($"RW-Step-{parameters.RandomWalkStepStdDev:F4}"),
                _ => parameters.Algorithm.ToString()
            }
        };

        // GaussianProcess alone also records its length scale, because two of its settings shape
        // the noise.
        if (parameters.Algorithm == NoiseAlgorithm.GaussianProcess)
        {
            tags.Add(FormattableString.Invariant($"GP-L-{parameters.GaussianLengthScale:F2}"));
        }

        noisyModel.Tags = tags.ToList();
        return noisyModel;
    }

    /// <summary>
    /// The seed is the base seed, or the tick count when none is set, plus index*7919, so each
    /// replicate gets its own stream. Seed 42 at index 2 gives 15880, which is reproducible only
    /// when a seed is set.
    /// </summary>
    private NoiseParameters CreateRandomizedParameters(NoiseParameters baseParameters, int index)
    {
        var random = new Random((baseParameters.RandomSeed ?? Environment.TickCount) + index * 7919);

        var parameters = CloneParameters(baseParameters);

        if (baseParameters.UseRandomTimeRanges)
        {
            // Start time drawn from [0,10) seconds, while the end is kept.
            parameters.TimeRangeStart = TimeSpan.FromSeconds(random.NextDouble() * 10);
            parameters.TimeRangeEnd = baseParameters.TimeRangeEnd;
        }

        switch (baseParameters.Algorithm)
        {
            case NoiseAlgorithm.WhiteNoise:
                // 0.5 + NextDouble scales by a factor in [0.5,1.5). For example, sigma 0.1 with a
                // draw of 0.3 becomes 0.08.
                parameters.NoiseStandardDeviation = baseParameters.NoiseStandardDeviation * (0.5 + random.NextDouble());
                parameters.NoiseAmplitude = baseParameters.NoiseAmplitude * (0.5 + random.NextDouble());
                break;

            case NoiseAlgorithm.GaussianProcess:
                parameters.GaussianSigma = baseParameters.GaussianSigma * (0.5 + random.NextDouble());
                // The length scale varies less, by a factor in [0.75,1.25), and the mean offset
                // shifts by at most ±0.005.
                parameters.GaussianLengthScale = baseParameters.GaussianLengthScale * (0.75 + random.NextDouble() * 0.5);
                parameters.GaussianMeanOffset = baseParameters.GaussianMeanOffset + (random.NextDouble() - 0.5) * 0.01;
                break;

            case NoiseAlgorithm.RandomWalk:
                parameters.RandomWalkStepStdDev = baseParameters.RandomWalkStepStdDev * (0.5 + random.NextDouble());
                // The drift shifts by up to half the base step size in either direction.
                parameters.RandomWalkDrift = baseParameters.RandomWalkDrift + (random.NextDouble() - 0.5) * baseParameters.RandomWalkStepStdDev;
                break;
        }

        return parameters;
    }

    /// <summary>
    /// Copies each listed property into a new object. Any NoiseParameters property not listed here
    /// keeps its default value in clones and randomized replicates.
    /// </summary>
    private static NoiseParameters CloneParameters(NoiseParameters source)
    {
        return new NoiseParameters
        {
            Algorithm = source.Algorithm,
            NoiseStandardDeviation = source.NoiseStandardDeviation,
            NoiseAmplitude = source.NoiseAmplitude,
            NoiseOffset = source.NoiseOffset,
            TimeRangeStart = source.TimeRangeStart,
            TimeRangeEnd = source.TimeRangeEnd,
            UseRandomTimeRanges = source.UseRandomTimeRanges,
            RandomSeed = source.RandomSeed,
            GaussianSigma = source.GaussianSigma,
            GaussianLengthScale = source.GaussianLengthScale,
            GaussianMeanOffset = source.GaussianMeanOffset,
            RandomWalkStepStdDev = source.RandomWalkStepStdDev,
            RandomWalkDrift = source.RandomWalkDrift
        };
    }

    /// <summary>
    /// Converts the UI seconds into TimeSpans. For example, 2.5 becomes 2.5 seconds, a null start
    /// becomes TimeSpan.Zero, and a null end clears TimeRangeEnd.
    /// </summary>
    private void UpdateNoiseParametersFromUI()
    {
        _noiseParameters.TimeRangeStart = _timeRangeStartSeconds.HasValue
            ? TimeSpan.FromSeconds(_timeRangeStartSeconds.Value)
            : TimeSpan.Zero;

        _noiseParameters.TimeRangeEnd = _timeRangeEndSeconds.HasValue
            ? TimeSpan.FromSeconds(_timeRangeEndSeconds.Value)
            : null;
    }
}
