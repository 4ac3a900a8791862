/*
 * Turns the loaded cut data model into the batch that the JavaScript graph module draws, streams
 * that batch to the module, and holds the page's crop, export and disposal actions.
 * BuildGraphBatchDataAsync walks displayedDataSeries and looks up values in _dataModel. It
 * attaches a reference band from _referenceDataModel through GetReferenceDataForJS and adds points
 * of interest and process statuses. SendIncrementalAsync then sends metadata first, each series
 * next and a finalize call last. The module field is shared by every JS call and is set to null on
 * disposal, and most methods skip their JS work when it is null. ActiveSeriesCount and
 * ClampZoomFactorToActiveSeries keep the zoom factor no larger than the number of active series
 * that exist in the data model.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using Eldatix.Mitedor.Common;
using Microsoft.Graph.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.Common.Logging;
using Microsoft.AspNetCore.Http.Features;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report {
    public partial class ReportViewer : SubscribingComponent, IAsyncDisposable {
        /// <summary>
        /// Only series whose data type id appears in _dataModel.DataDescriptions are included, so
        /// entries from the fixed list in UpdateGraphFromLiveDataAsync that the file lacks drop out
        /// here. ZoomFactor becomes the count of included series that come before the temperature
        /// series in list order. With deflection, load, roughness, chatter and temperature all
        /// present it is 4; with no temperature series it is the count of all included series.
        /// </summary>
        private async Task<GraphBatchData> BuildGraphBatchDataAsync() {
            var batchData = new GraphBatchData();

            var countToTemperature = 0;
            var tempIsReached = false;

            var includedDataTypes = displayedDataSeries
                .Where(d => _dataModel.DataDescriptions.Any(e => e.DataTypeId == Guid.Parse(d.DataTypeId)));

            foreach (var dataSeriesKey in includedDataTypes) {
                // The id compared here is the one UpdateGraphFromLiveDataAsync gives the
                // temperature series. Once it is seen, tempIsReached stops the count for that
                // series and for every series after it.
                if (!tempIsReached && dataSeriesKey.DataTypeId != "41b00061-2d9e-4438-8f6a-1491d6f12611") countToTemperature++;
                else tempIsReached = true;

                // The call returns every series of this data type and DataSeriesIndex picks one,
                // so a type with several descriptions yields one batch entry per index. An index
                // past the end throws, and the caller's catch turns that into an error
                // notification.
                var dataSeries = await _dataModel.GetDataSeriesValuesByDataTypeIdAsync(Guid.Parse(dataSeriesKey.DataTypeId));
                var targetDataSeries = dataSeries[dataSeriesKey.DataSeriesIndex];
                // Storing the series Id back on the displayed entry is what lets
                // BuildSelectionList colour a point of interest by the series it belongs to.
                dataSeriesKey.Id = targetDataSeries.Item1;

                // DataTypeId is the type id plus the index, the same string GetDataSeriesKey
                // builds, so series sharing a type stay distinct in JavaScript. Timestamps become
                // whole milliseconds because the long cast drops fractions, so 1.9 ms becomes 1.
                // Values are made positive when IsDisplayAbsoluteValues is set.
                var seriesBatch = new DataSeriesBatch {
                    DataTypeId = dataSeriesKey.DataTypeId + dataSeriesKey.DataSeriesIndex.ToString(),
                    Name = dataSeriesKey.Name,
                    Color = new ColorBatch {
                        R = dataSeriesKey.Color.R,
                        G = dataSeriesKey.Color.G,
                        B = dataSeriesKey.Color.B,
                        A = dataSeriesKey.Color.A
                    },
                    DataPoints = targetDataSeries.Item2.Select(v => new DataPointBatch {
                        Time = (long)v.Key.TotalMilliseconds,
                        Value = dataSeriesKey.IsDisplayAbsoluteValues ? Math.Abs(v.Value) : v.Value
                    }).ToList(),
                    UnitType = dataSeriesKey.UnitType.ToString()
                };

                // A null list, meaning no reference model, leaves ReferenceData unset. An empty
                // list, meaning no mean and std pair, is still assigned.
                var refList = await GetReferenceDataForJS(Guid.Parse(dataSeriesKey.DataTypeId));
                if (refList != null)
                    seriesBatch.ReferenceData = refList;

                batchData.DataSeries.Add(seriesBatch);
            }

            // The cut timestamps are the earliest point of interest of one fixed type in the
            // current data and in the reference data; a missing one leaves its field null.
            if (_referenceDataModel != null) {
                var currentForce = PointsOfInterest?.OrderBy(POI => POI.Timestamp).FirstOrDefault(POI => POI.TypeId.ToString() == "399dbd91-fe46-4a22-b58f-046cf603dae7");
                var referenceForce = _referenceDataModel.PointsOfInterests.OrderBy(POI => POI.Timestamp).FirstOrDefault(POI => POI.TypeId.ToString() == "399dbd91-fe46-4a22-b58f-046cf603dae7");

                batchData.InCutData = new InCutDataBatch {
                    CutTimestamp = GetTotalMillisecondsFromTimespan(currentForce?.Timestamp)?.ToString(),
                    ReferenceCutTimestamp= GetTotalMillisecondsFromTimespan(referenceForce?.Timestamp)?.ToString()
                };
            }

            var targetPOIs = PointsOfInterest;
            if (targetPOIs?.Any() == true) {
                // Each point is matched to a data type id by comparing its DataSeriesId with a
                // description's DataSeriesId or DataTypeId, the same rule IsPoiMatchingDataSeries
                // uses. The list is sent as one camelCase JSON string rather than as typed
                // objects.
                var pois = targetPOIs
                .OrderBy(poi => poi.Timestamp)
                .Select(poi => {
                    var dataDescription = _dataModel.DataDescriptions.Where(d => (d.DataSeriesId.HasValue && d.DataSeriesId == poi.DataSeriesId) || (d.DataTypeId.HasValue && d.DataTypeId == poi.DataSeriesId)).Select(d => d.DataTypeId).FirstOrDefault();
                    return new {
                        dataTypeId = dataDescription,
                        id = poi.Id.ToString(),
                        timestamp = GetTotalMillisecondsFromTimespan(poi.Timestamp)?.ToString(),
                        name = poi.Name,
                        description = poi.Description,
                        source = poi.Source.ToString(),
                        pointOfInterestTypename = poi.TypeId.HasValue && ToolingPointOfInterestGuids.PointOfInterestKeyPhrase.TryGetValue(poi.TypeId.Value, out var keyPhrase) ? keyPhrase : String.Empty
                    };
                })
                .ToList();

                var jsonSerializerOptions = new JsonSerializerOptions {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                };
                batchData.PointsOfInterest = JsonSerializer.Serialize(pois, jsonSerializerOptions);
            }

            // Statuses without a TypeId are skipped because both the warning state and the
            // localized text are looked up from it. A missing timestamp is sent as "0".
            if (ProcessStatuses != null) {
                foreach (var point in ProcessStatuses.OrderBy(POI => POI.Timestamp)) {
                    if (point.TypeId != null) {
                        batchData.ProcessStatuses.Add(new ProcessStatusBatch {
                            Id = point.Id,
                            Timestamp = GetTotalMillisecondsFromTimespan(point.Timestamp)?.ToString() ?? "0",
                            WarningState = StatusPointOfInterestGuids.GetWarningState((Guid)point.TypeId).ToString(),
                            Text = R[StatusPointOfInterestGuids.GetTextKey((Guid)point.TypeId)].Value
                        });
                    }
                }
            }

            // The localized label reaches the JavaScript side through Dictionary under the key
            // "max".
            batchData.Dictionary["max"] = R["Common_Max"].Value;
            batchData.ZoomFactor = countToTemperature;

            return batchData;
        }

        /// <summary>
        /// The three phases run in this order: beginIncrementalFromStream receives everything
        /// except the series, pushDataSeriesFromStream then receives one series at a time, and
        /// finalizeIncrementalInitialization reports success. Each part is serialized into a
        /// MemoryStream and handed over as a DotNetStreamReference, and both are disposed once the
        /// JS call returns. A false result from the finalize step becomes an exception that the
        /// caller catches.
        /// </summary>
        private async Task SendIncrementalAsync(GraphBatchData batchData) {
            // 1) metadata (tiny JSON)
            var meta = new GraphBatchData {
                InCutData = batchData.InCutData,
                PointsOfInterest = batchData.PointsOfInterest,
                ProcessStatuses = batchData.ProcessStatuses,
                Dictionary = batchData.Dictionary,
                ZoomFactor = batchData.ZoomFactor
            };

            using (var metaStream = new MemoryStream()) {
                await JsonSerializer.SerializeAsync(metaStream, meta, GraphBatchJsonOptions);
                metaStream.Position = 0;
                using var metaRef = new DotNetStreamReference(stream: metaStream);
                await module.InvokeVoidAsync("beginIncrementalFromStream", metaRef);
            }

            // 2) each series (stream directly, no base64/JSON strings)
            foreach (var series in batchData.DataSeries) {
                using (var seriesStream = new MemoryStream()) {
                    await JsonSerializer.SerializeAsync(seriesStream, series, GraphBatchJsonOptions);
                    seriesStream.Position = 0;
                    using var seriesRef = new DotNetStreamReference(stream: seriesStream);
                    await module.InvokeVoidAsync("pushDataSeriesFromStream", seriesRef);
                    // Progress grows by an equal share per series, for example 25 per series for
                    // four series, reaching 100 after the last one. Math.Max keeps the divisor at
                    // least 1. The caller resets the value to 0 before this runs and sets it to
                    // 100 afterwards.
                    LocalDataTransferProgress += 100d / Math.Max(1, batchData.DataSeries.Count);
                }
            }

            // 3) finalize
            var ok = await module.InvokeAsync<bool>("finalizeIncrementalInitialization");
            if (!ok)
                throw new Exception("Graph initialization failed in JavaScript (incremental)");
        }

        /// <summary>
        /// Builds a reference band for one data type from the reference model's descriptions whose
        /// Description contains "_Mean" and "_Std", using the first match of each. Only timestamps
        /// present in both series produce a point, with bounds of mean ± referenceScale × std. For
        /// example, mean 10, std 2 and scale 2.58 give 4.84 and 15.16. Duplicate timestamps in the
        /// std series make ToDictionary throw.
        /// </summary>
        private async Task<List<ReferencePointBatch>> GetReferenceDataForJS(Guid dataTypeId) {
            if (_referenceDataModel == null)
                return null;

            var meanDescription = _referenceDataModel.DataDescriptions.FirstOrDefault(dd => dd.DataTypeId == dataTypeId && dd.Description?.Contains("_Mean") == true);
            var stdDescription = _referenceDataModel.DataDescriptions.FirstOrDefault(dd => dd.DataTypeId == dataTypeId && dd.Description?.Contains("_Std") == true);

            if (meanDescription is null || stdDescription is null)
                return new List<ReferencePointBatch>();

            var meanSeries = await _referenceDataModel.GetDataSeriesValuesByDataDescriptionAsync(meanDescription);

            // DisposeAsync sets _referenceDataModel to null, so the field can change across the
            // await; it is checked again here and null is returned if it was cleared.
            if (_referenceDataModel == null)
                return null;

            var stdSeries = await _referenceDataModel.GetDataSeriesValuesByDataDescriptionAsync(stdDescription);
            var stdDict = stdSeries.Item2.ToDictionary(s => s.Key, s => s.Value);

            var referencePoints = meanSeries.Item2
                .Where(mean => stdDict.TryGetValue(mean.Key, out _))
                .Select(mean => {
                    var std = stdDict[mean.Key];
                    var time = mean.Key;
                    var meanValue = mean.Value;
                    return new ReferencePointBatch {
                        Time = (long)time.TotalMilliseconds,
                        Mean = meanValue,
                        LowerBound = meanValue - referenceScale * std,
                        UpperBound = meanValue + referenceScale * std
                    };
                })
                .ToList();

            return referencePoints;
        }

        /// <summary>
        /// Tears the page down in order: detaches the validation handler, tells the JS module to
        /// exit and disposes it, passes the .NET object reference to addDisposedDotNetObject and
        /// disposes it, then drops the data models and series. Each JS call swallows its exception
        /// so the later steps still run, and the finally blocks null the fields even when a call
        /// fails.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync() {
            if (editPoiContext != null)
                editPoiContext.OnValidationRequested -= HandleValidationRequested;
            if (module is not null) {
                try { await module.InvokeVoidAsync("exit"); } catch { }
                try { await module.DisposeAsync(); } catch { } finally { module = null!; }
            }
            if (dotNetReference is not null) {
                try { await JS.InvokeVoidAsync("addDisposedDotNetObject", dotNetReference); } catch { } finally { dotNetReference.Dispose(); dotNetReference = null!; }
            }
            displayedDataSeries.Clear();
            ActivePointOfInterest = null;
            _dataModel = null;
            _referenceDataModel = null;
            base.Dispose();
        }

        /// <summary>
        /// Reads the graph's visible range as two integer milliseconds and raises CropEvent only
        /// when the range is longer than five seconds. A range of 2000 to 6500 ms is 4.5 s and
        /// produces a notification instead. Nothing happens while a reference model is shown, when
        /// the module is gone, or when the result does not hold exactly two values. Because the
        /// method is async void, an exception here is not returned to any caller.
        /// </summary>
        private async void CropToSelectedArea() {
            if (ReferenceDataModel != null)
                return;

            if (module is not null) {
                var timeSpanTuple = await module.InvokeAsync<List<int>>("TimeManager.getViewPortTimeSpan");
                if (timeSpanTuple.Count == 2) {
                    var start = TimeSpan.FromMilliseconds(timeSpanTuple[0]);
                    var end = TimeSpan.FromMilliseconds(timeSpanTuple[1]);

                    var maxAge = TimeSpan.FromSeconds(5);
                    if (end - start > maxAge) {
                        await CropEvent.InvokeAsync((start, end));
                    } else {
                        NotificationService.Notify(this, "Crop_Unable_Title", "Crop_Too_Short", null, NotificationPriority.Info, (int)maxAge.TotalSeconds);
                    }
                }
            }
        }

        /// <summary>
        /// Exports the data model's source file as it is; a model without a file path exports
        /// nothing.
        /// </summary>
        private async Task CopyCutFileAsync() {
            var sourcePath = _dataModel?.FilePath;

            if (string.IsNullOrEmpty(sourcePath))
                return;

            await FileExporter.ExportFileAsync(sourcePath);
        }

        /// <summary>
        /// Writes only the Processed descriptions to a file in the temp storage folder, then
        /// exports that file. The name is ShortFileName or, if that is null, "CutData_" plus the
        /// creation time as yyyyMMdd-HHmmss. CheckFilename takes the name by ref and can stop the
        /// export.
        /// </summary>
        private async Task ExportModel() {
            if (DataModel == null)
                return;

            var descriptions = DataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Processed);

            if (descriptions == null || !descriptions.Any())
                return;

            var fileName = _dataModel?.ShortFileName ?? "CutData_" + DataModel.CreationTime?.ToString("yyyyMMdd-HHmmss");
            var path = StoragePathProvider.TempPath;

            if (!SheetML.CheckFilename(path, ref fileName))
                return;

            // Four progress phases are created and labelled in the same order as the four progress
            // reporters passed to WriteDataToFileAsync.
            var (notification, progresses, phases) = NotificationService.NotifyProgress(this, R["Common_Exporting"], String.Empty, NotificationPriority.Info, 4);
            phases[0].UpdateText(R["Custom_Fields"]);
            phases[1].UpdateText(R["Metadata_Description"]);
            phases[2].UpdateText(R["Resampling"]);
            phases[3].UpdateText(R["Data"]);

            var isSuccessful = false;

            try {
                // The write runs on a thread pool thread through Task.Run rather than on the
                // component's own context.
                await Task.Run(async () => {
                    await SheetML.WriteDataToFileAsync(DataModel, path, fileName, descriptions.ToArray(), progresses[0], progresses[1], progresses[2], progresses[3]);
                });

                isSuccessful = true;
            } catch (Exception ex) {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Export report to excel failed: ", ex.Message);
                return;
            }

            notification.Close();

            if (isSuccessful)
                await FileExporter.ExportFileAsync(System.IO.Path.Combine(path, fileName));
        }

        /// <summary>
        /// Builds the same type-id-plus-index string used as DataSeriesBatch.DataTypeId; for
        /// example, index 2 appends "2" to the id.
        /// </summary>
        static string GetDataSeriesKey(ReportDataSerie dataserie) {
            return $"{dataserie.DataTypeId}{dataserie.DataSeriesIndex}";
        }

        /// <summary>
        /// Räknar endast serier som existerar och är aktiva.
        /// </summary>
        private int ActiveSeriesCount => Math.Max(1, displayedDataSeries.Count(d => d.IsActive && HasDataSeries(d)));

        /// <summary>
        /// Klampa _zoomFactor till aktivt antal serier.
        /// </summary>
        private void ClampZoomFactorToActiveSeries() {
            // ActiveSeriesCount is at least 1, so the factor is never clamped below 1, and a
            // factor already at or below the count is left alone. The JS update is not awaited.
            var max = ActiveSeriesCount;
            if (_zoomFactor > max) {
                _zoomFactor = max;
                // Synka även grafen om den redan är igång
                module?.InvokeVoidAsync("Subplot.set", _zoomFactor);
            }
        }

        /// <summary>
        /// True when the data model has a description of this series' type, and false when no model
        /// is loaded. Guid.Parse throws on an id that is not a GUID.
        /// </summary>
        bool HasDataSeries(ReportDataSerie dataserie) {
            return _dataModel?.DataDescriptions.Any(e => e.DataTypeId == Guid.Parse(dataserie.DataTypeId)) == true;
        }
    }
}
