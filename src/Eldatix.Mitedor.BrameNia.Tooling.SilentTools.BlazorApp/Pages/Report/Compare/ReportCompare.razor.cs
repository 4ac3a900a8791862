/*
 * Loads every non-blank cut file path in parallel into DataModels, folding each file's read
 * progress into one average. It then builds the list of chart data types from the tool type of the
 * loaded models and sends names, units, colors, time series, in-cut markers and y limits for each
 * type to the JS module. The order of calls matters: TimeManager.set gets the shared time axis
 * before any series, ConfigManager.initialize runs after all series, and startDrawing runs last,
 * after _loading is cleared and the UI re-renders. Most JS calls sit in empty catch blocks, so a
 * failing call skips the rest of its block without stopping the load.
 */
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;

public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
{
    // Async handluje całe ładowanie i od razu nakazuje rysowanie
    private async Task Initialize()
    {
        DataModelLoadingProgress = 0.05f; // 5% - pokazuje, że zaczęliśmy
        _loading = true;

        // Renders first so the loading state shows before any file I/O is awaited.
        await InvokeAsyncWithCulture(StateHasChanged);

        // 1. Czyszczenie
        DataModels.Clear();

        // 2. LADOWANIE DANYCH Z PLIKÓW (Parallel)
        if (_cutFilesToCompare.Count == 0)
        {
            _loading = false;
            await InvokeAsyncWithCulture(StateHasChanged);
            return;
        }

        // Indexes are assigned after blank paths are filtered out, so they count only the kept
        // paths and line up with the progresses array. For example, ["a", "", "b"] gives (a,0) and
        // (b,1).
        var filesToLoad = _cutFilesToCompare
            .Where(fp => !string.IsNullOrWhiteSpace(fp))
            .Select((path, index) => (path, index))
            .ToList();

        if (filesToLoad.Count == 0)
        {
            _loading = false;
            await InvokeAsyncWithCulture(StateHasChanged);
            return;
        }

        // The handler body is empty, so aggregated values reaching loadingProgress change no
        // component state here.
        loadingProgress = new Progress<double>(totalProgress =>
        {
            // To się uruchomi na wątku UI (dzięki Progress<T>)
            // totalProgress z RelayProgress to suma: Sum(fileProgress) / totalFiles
        });

        // Each slot holds the last value one file reported, and totalFileProgress holds their
        // running sum; the lock keeps both consistent when files report from different threads.
        var fileProgressValues = new double[filesToLoad.Count];
        var progressSyncRoot = new object();
        var totalFileProgress = 0.0;

        // KLUCZOWA OPTYMALIZACJA: RelayProgress raportuje każdy plik do głównego progress
        // totalProgress = Sum(fileProgress) / filesToLoad.Count
        // Dzięki temu mamy gładkie postępy od 0% do 95% bez "przeskoków"
        var progresses = new RelayProgress<double>[filesToLoad.Count];
        for (int i = 0; i < progresses.Length; i++)
        {
            var localIndex = i;
            progresses[localIndex] = new RelayProgress<double>(
                fileProgress =>
                {
                    lock (progressSyncRoot)
                    {
                        // Adds only the change from this file's previous value, so the sum stays
                        // exact without summing the array again. With two files: file 0 reports
                        // 0.5, so the sum is 0.5 and the result is 0.25; file 1 then reports 0.4,
                        // so the sum is 0.9 and the result is 0.45.
                        var previous = fileProgressValues[localIndex];
                        fileProgressValues[localIndex] = fileProgress;
                        totalFileProgress += fileProgress - previous;

                        // The length is never zero here, because an empty filesToLoad returns
                        // earlier.
                        return fileProgressValues.Length > 0 ? totalFileProgress / fileProgressValues.Length : 0.0;
                    }
                },
                [loadingProgress] // Automatycznie raportuje skalowany progress
            );
        }

        // Równoległe operacje I/O: wszystkie pliki ładują się jednocześnie
        var loadTasks = filesToLoad.Select(async item =>
        {
            var model = await CutFileOperations.ReadAllFromFileAsync(item.path, progresses[item.index]);
            return (item.index, model);
        });

        // If any read throws, Task.WhenAll rethrows and the rest of this method does not run.
        var loadResults = await Task.WhenAll(loadTasks);

        // Deterministyczne przetwarzanie: sortowanie wyników po indeksie pliku
        // Chociaż wątki wykonywane parallelnie, porząd logiczne przetwarzania
        // pozostaje zgodny z kolejnością plików a nie kolejnością ukończenia
        double maxDuration = 0;
        // Results are sorted back into path order, so DataModels follows the file list and not the
        // order in which reads finished.
        foreach (var res in loadResults.OrderBy(r => r.index))
        {
            var dm = res.Item2;
            if (dm != null)
            {
                DataModels.Add(dm);

                // Obliczanie max czasu dla osi czasu wykresu
                var startTime = dm.Process.StartTime;
                var endTime = dm.Process.EndTime;
                if (startTime.HasValue && endTime.HasValue)
                {
                    // Duration() makes the span positive even if EndTime is before StartTime.
                    // Models missing either time do not count toward maxDuration.
                    var d = (endTime.Value - startTime.Value).Duration();
                    var duration = d.TotalMilliseconds;
                    if (duration > maxDuration)
                    {
                        maxDuration = duration;
                    }
                }
            }
        }

        // JS INIT (TimeLabels)
        var baseTimeStamps = new long[DefaultSampleCount];
        // maxDuration is truncated to int before integer division. For 12345.6 ms and a sample
        // count of 100, the interval is 123 and the stamps are 0, 123, …, 12177. If the duration
        // is shorter than the sample count, every stamp is 0.
        var sampleInterval = (int)maxDuration / DefaultSampleCount;
        for (int i = 0; i < baseTimeStamps.Length; i++) baseTimeStamps[i] = (long)i * sampleInterval;

        try { await _jsModule.InvokeVoidAsync("TimeManager.set", baseTimeStamps); } catch { }

        // 3. GENERATE DATA TYPE CONFIGS
        // Determine tool type from DataModels
        var isTurningTool = DataModels.Any(dm => dm?.Tool.ToolTypeId == Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"));
        
        if (isTurningTool)
        {
            // Both branches start from a new empty list, so configs from an earlier run do not
            // pile up.
            _dataTypeDisplayConfigs = [];
        }
        else
        {
            _dataTypeDisplayConfigs = [];
        }

        // Add tool-type specific config items
        if (DataModels.Any(dm => dm?.Tool.ToolTypeId == Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))) // Turning
        {
            // Because of the else-if, a mix of models whose tool type ids match both checks gets
            // only the first pair of configs.
            _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
                "ef45eeef-d42c-47a2-abf9-111f337904c2",
                R["LiveView_WidgetLoad.Title"]!,
                UnitType.Percentage,
                new ReportColor(233, 30, 99, 1),
                false));

            _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
                "0a579244-3b90-41db-a99d-f8e049c76f19",
                R["LiveView_SurfaceRoughnessBar.Text"]!,
                UnitType.Percentage,
                new ReportColor(48, 206, 191, 1),
                false));
        }
        else if (DataModels.Any(dm => dm?.Tool.ToolTypeId == Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7"))) // Milling
        {
            // This is the only config here created with true as its last argument, which is later
            // passed to ProcessDataModelAsync as IsDisplayAbsoluteValues.
            _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
                "628beae8-71c0-407e-9d01-37ce25220439",
                R["Measurement_Force"]!,
                UnitType.Force,
                new ReportColor(233, 30, 99, 1),
                true));

            _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
                "0a579244-3b90-41db-a99d-f8e049c76f20",
                R["Common_Intensity"]!,
                UnitType.Percentage,
                new ReportColor(48, 206, 191, 1),
                false));
        }

        // Add common config items
        _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
            "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63",
            R["Common_Chatter"]!,
            UnitType.Percentage,
            new ReportColor(254, 128, 12, 1),
            false));

        // These two configs are appended after either tool-specific pair, or alone when no model
        // matches either id.
        _dataTypeDisplayConfigs.Add(new DataTypeDisplayConfig(
            "41b00061-2d9e-4438-8f6a-1491d6f12611",
            R["LiveView_WidgetTemperature.Title"]!,
            UnitType.Temperature,
            new ReportColor(160, 140, 100, 1),
            false));

        // 4. PRZYGOTOWANIE DANYCH Z RÓWNOLEGŁĄ NORMALIZACJĄ
        if (!DataModels.Any() || _jsModule == null || !_dataTypeDisplayConfigs.Any())
        {
            // The load is marked complete without sending any series when no model loaded or the
            // JS module is missing.
            DataModelLoadingProgress = 1.0;
            _loading = false;
            await InvokeAsyncWithCulture(StateHasChanged);
            return;
        }

        foreach (var dataTypeDisplayConfig in _dataTypeDisplayConfigs)
        {
            try
            {
                // Name, unit and color are registered per data type id before any series for that
                // id is sent. A failure skips only the rest of that config.
                await _jsModule.InvokeVoidAsync("NameManager.set", dataTypeDisplayConfig.DataTypeId, dataTypeDisplayConfig.DisplayName);
                await _jsModule.InvokeVoidAsync("UnitManager.set", dataTypeDisplayConfig.DataTypeId, dataTypeDisplayConfig.UnitType.ToString());
                await _jsModule.InvokeVoidAsync("ColorManager.set", dataTypeDisplayConfig.DataTypeId, dataTypeDisplayConfig.ReportColor);
            }
            catch { }
        }

        // Inkrementacja postępu dla każdego zadania normalizacji danych
        var totalNormalizationTasks = _dataTypeDisplayConfigs.Count * DataModels.Count;
        // Together the normalization tasks share 0.29 of the progress bar. For example, 4 configs
        // and 3 models give 12 tasks of about 0.0242 each, handed to ProcessDataModelAsync
        // together with progressLock.
        var progressIncrement = totalNormalizationTasks > 0 ? 0.29f / totalNormalizationTasks : 0;
        var progressLock = new object();

        // Śledzenie InCutTimestampMs juź wysłanych - aby nie wysyłać duplikatów!
        HashSet<string> sentInCutDataModelIds = [];

        foreach (var dataTypeDisplayConfig in _dataTypeDisplayConfigs)
        {
            var dataTypeIdString = dataTypeDisplayConfig.DataTypeId;

            // For one data type, all models are processed at once. Results without data or without
            // both bounds are dropped, and the rest are sorted back into DataModels order.
            var results = (await Task.WhenAll(
                DataModels.Select((dataModel, index) => (dataModel, index))
                    .Where(tuple => tuple.dataModel != null)
                    .Select(async tuple =>
                    {
                        return await ProcessDataModelAsync(Guid.Parse(dataTypeDisplayConfig.DataTypeId), baseTimeStamps, tuple.dataModel!, tuple.index, progressIncrement, progressLock, dataTypeDisplayConfig.IsDisplayAbsoluteValues);
                    })))
                .Where(result => result.ResampledData is { Count: > 0 }
                              && result.MinValue.HasValue
                              && result.MaxValue.HasValue)
                .OrderBy(result => result.Index)
                .ToList();

            // A data type with no usable result sends neither series nor a y limit.
            if (!results.Any()) continue;

            // The y range is shared across all models of this data type, so their curves use one
            // scale.
            var minValue = results.Min(result => result.MinValue!.Value);
            var maxValue = results.Max(result => result.MaxValue!.Value);

            try
            {
                foreach (var result in results)
                {
                    await _jsModule!.InvokeVoidAsync("TimeSeriesManager.set", dataTypeIdString, result.DataModelId, result.ResampledData);

                    // PROBLEM FIX: Wyślij InCutTimestampMs TYLKO RAZ dla każdego DataModelId!
                    // To zapobiega race condition gdzie ostatni TimeSeriesManager.set nadpisuje baseline
                    if (result.InCutTimestampMs != null && sentInCutDataModelIds.Add(result.DataModelId))
                    {
                        await _jsModule!.InvokeVoidAsync("InCutManager.set", result.DataModelId, result.InCutTimestampMs);
                    }
                }

                // The limit is sent after that type's series, and it is skipped if any series call
                // above threw.
                await _jsModule!.InvokeVoidAsync("yLimit.set", dataTypeIdString, minValue, maxValue);
            }
            catch { }
        }

        // 5. ZAŁADOWANIE GOTOWE - USTAW NA 100%
        ComputeAvailableDisplayFields();
        DataModelLoadingProgress = 1.0;
        try
        {
            // Runs only after every data type's series and limits have been sent.
            await _jsModule.InvokeVoidAsync("ConfigManager.initialize");
            await _jsModule.InvokeVoidAsync("Dictionary.set", "max", R["Common_Max"].Value);

            // _loading is cleared and the UI re-renders before startDrawing is called.
            _loading = false;
            // Poinformuj UI o zmianie stanu, żeby zniknął spinner i pojawiły się wykresy
            await InvokeAsyncWithCulture(StateHasChanged);
            await _jsModule.InvokeVoidAsync("startDrawing");
        }
        catch { }

        // Re-renders even when a call in the try above threw before its own render.
        await InvokeAsyncWithCulture(StateHasChanged);
    }
}
