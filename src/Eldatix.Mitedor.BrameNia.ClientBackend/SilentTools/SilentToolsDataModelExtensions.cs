/*
 * Extension methods on the data model that manage automatically detected points of interest and
 * load and fill in data models. For each recording value type that maps to a max-value point of
 * interest, every matching data series gets one point at the time-aligned timestamp of its highest
 * sample. Points created this way carry the automatic source, which removal and the report check
 * use to find them. Trimming removes them first, trims, recreates them from the trimmed data, then
 * saves, so the points never refer to cut-away samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    public static class SilentToolsDataModelExtensions
    {
        public static async Task CreateAutoPointOfInterestsAsync(this BrameNiaDataModel dataModel)
        {
            // Recording types without an entry in the max-value map are skipped and get no point
            // of interest.
            foreach (var dataTypeGuid in SilentToolsPlusTool.RecordingValueGuids)
            {
                // Look for max value of the data type
                if (ToolingPointOfInterestGuids.DataTypeToMaxValuePointOfInterestMap.TryGetValue(dataTypeGuid, out var pointOfInterestGuid))
                {
                    foreach (var dataDescription in dataModel.DataDescriptions.Where(dd => dd.DataTypeId == dataTypeGuid))
                    {
                        // A null series fails the Count check below (null compares as not greater
                        // than zero), so missing and empty series are both skipped.
                        var dataSeries = await dataModel.DataSeries[dataDescription.DataSeriesId!.Value].Value;
                        if (dataSeries?.Count > 0)
                        {
                            // The returned function maps a raw sample timestamp onto the model's
                            // aligned time base, and is applied to the chosen maximum's timestamp.
                            var func = await dataModel.GetTimeAlignedFunctionAsync(dataDescription.DataSeriesId!.Value);

                            TimeSpan timestamp;

                            // A buffered data point holds BufferSize samples, and only the last of
                            // them is stamped with the point's own timestamp.
                            if (dataDescription.BufferSize.GetValueOrDefault() > 1)
                            {
                                // Find the data point with the highest value, and the bin with the highest value within that data point
                                var samplePeriodValue = dataDescription.SamplePeriod!.Value;
                                var bufferSizeValue = dataDescription.BufferSize!.Value;

                                timestamp = func(dataSeries
                                .Select(dp =>
                                {
                                    // Declared inside the lambda, so the countdown restarts for
                                    // every data point.
                                    var bufferIndex = bufferSizeValue;
                                    return dp.Values.AsEnumerable().Select(v =>
                                    {
                                        // The pre-decrement gives the first value an offset of
                                        // (size - 1) periods and the last value none; with size 4,
                                        // a 10 ms period and a timestamp of 100 ms the values sit
                                        // at 70, 80, 90 and 100 ms.
                                        return new KeyValuePair<TimeSpan, double>(dp.Timestamp - TimeSpan.FromTicks((--bufferIndex) * samplePeriodValue.Ticks), (double)Convert.ChangeType(v, typeof(double)));
                                    }).MaxBy(kvdp => kvdp.Value);
                                }).MaxBy(kv => kv.Value).Key);
                            }
                            else
                            {
                                // Find the data point with the highest value
                                timestamp = func(dataSeries
                                    .Select(dp =>
                                    {
                                        // Single throws unless the data point holds exactly one
                                        // value; the exception leaves this method uncaught.
                                        return new KeyValuePair<TimeSpan, double>(dp.Timestamp, (double)Convert.ChangeType(dp.Values.AsEnumerable().Single(), typeof(double)));
                                    }).MaxBy(kv => kv.Value).Key);
                            }

                            // Add point of interest
                            dataModel.PointsOfInterests.Add(new PointOfInterest
                            {
                                Source = PointOfInterestSource.DetectedAutomaticallyAfter,
                                DataSeriesId = dataDescription.DataSeriesId,
                                TypeId = pointOfInterestGuid,
                                Timestamp = timestamp
                            });
                        }
                    }
                }
            }
        } 

        public static void RemoveAutoPointOfInterests(this BrameNiaDataModel dataModel)
        {
            // ToList snapshots the matches first, since removing from the collection while
            // enumerating it would fail.
            foreach (var autoPoi in dataModel.PointsOfInterests.Where(poi => poi.Source == PointOfInterestSource.DetectedAutomaticallyAfter).ToList())
            {
                dataModel.PointsOfInterests.Remove(autoPoi);
            }
        }

        /// <summary>
        /// Plain static helper rather than an extension; reading and progress reporting are left to
        /// the cut file code.
        /// </summary>
        public static Task<BrameNiaDataModel?> LoadDataModelFromFileAsync(string path, IProgress<double> progress = null) =>
            CutFileOperations.ReadAllFromFileAsync(path, progress);

        /// <summary>
        /// Fills the names and times that older cut files leave empty from the rest of the data model.
        /// </summary>
        public static Task PopulateMissingPropertiesAsync(this BrameNiaDataModel dataModel)
        {
            // StartTime is filled first so that CreationTime can fall back on it next; if all
            // three sources are null both stay null.
            dataModel.Process.StartTime ??= dataModel.GlobalReferenceTime ?? dataModel.CreationTime;
            dataModel.CreationTime ??= dataModel.Process.StartTime;
            if (string.IsNullOrEmpty(dataModel.Name) && !string.IsNullOrEmpty(dataModel.FilePath))
            {
                dataModel.Name = dataModel.ShortFileName;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates the automatic points of interest that a report shows, where the data model has none yet.
        /// </summary>
        /// <returns>An error text, or an empty one when the points of interest are there.</returns>
        public static async Task<string> LoadOrCreateAllPointsOfInterestsNeededForReportAsync(this BrameNiaDataModel dataModel)
        {
            // A single existing automatic point counts as done, even if other data types have
            // none.
            if (dataModel.PointsOfInterests.Any(poi => poi.Source == PointOfInterestSource.DetectedAutomaticallyAfter))
            {
                return string.Empty;
            }

            try
            {
                await dataModel.CreateAutoPointOfInterestsAsync();
                return string.Empty;
            }
            catch (Exception exception)
            {
                // Errors become text for the caller instead of propagating, for example when a
                // data point breaks the single-value rule.
                return $"Could not create the points of interest of {dataModel.ShortFileName}: {exception.Message}";
            }
        }

        public static async Task<DataModelSaveResult> TrimAndRecreateAutoPointsOfInterestsAsync(this BrameNiaDataModel dataModel, TimeSpan start, TimeSpan end, IProgress<double> progress = null)
        {
            // The level check skips building the log message when debug output is off.
            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "Trim data model from {0} to {1}", start, end);

            // Remove auto generated points of interest, they will be generated again after trim
            dataModel.RemoveAutoPointOfInterests();

            // Trim
            await dataModel.TrimAsync(start, end, progress);

            // Add new auto points of interest
            await dataModel.CreateAutoPointOfInterestsAsync();

            // Save
            return await CutFileOperations.SaveAsync(dataModel);
        }
    }
}
