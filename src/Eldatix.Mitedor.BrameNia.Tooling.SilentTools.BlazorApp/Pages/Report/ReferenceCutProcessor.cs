/*
 * Builds a statistical reference cut file from several already opened data models. Each model's
 * relevant series are shifted so that their InCut points of interest line up at the latest InCut
 * time. For each parameter, all series are then resampled onto one evenly spaced time grid by
 * linear interpolation and reduced to statistics at each grid point. The results become a new
 * reference model with seven series per parameter, using the first model as the template for
 * metadata and names. That model is saved to disk and then upserted into the record database,
 * while each stage's progress is rescaled into one overall 0 to 1 range.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public class ReferenceCutProcessor(IRecordDatabase recordDatabase)
{
    /// <summary>
    /// Used only after the reference file has been saved, to upsert the new model; a null database
    /// throws at construction.
    /// </summary>
    public readonly IRecordDatabase _recordDatabase = recordDatabase ?? throw new ArgumentNullException(nameof(recordDatabase));

    /// <summary>
    /// Generates a reference cut file from already opened BrameNiaDataModels
    /// </summary>
    /// <param name="dataModels">Enumerable of already opened BrameNiaDataModels</param>
    /// <param name="outputPath">Output directory for the reference file</param>
    /// <param name="fileNamePrefix">Prefix for the generated file name</param>
    /// <param name="progress">Optional progress reporter (0.0 to 1.0)</param>
    /// <returns>Path to the created reference file</returns>
    public async Task<string> GenerateReferenceCutFileFromDataModelsAsync(IEnumerable<BrameNiaDataModel> dataModels, string outputPath, string fileNamePrefix = "Reference", IProgress<double>? progress = null)
    {
        // The sequence is materialized once so that later steps can count and index it without
        // enumerating the input again.
        var dataModelsList = dataModels.ToList();
        if (!dataModelsList.Any())
        {
            throw new ArgumentException("At least one data model must be provided", nameof(dataModels));
        }
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path cannot be null or empty", nameof(outputPath));
        }

        // The argument checks sit outside the try, so they surface as ArgumentException; anything
        // thrown by the three stages is rewrapped as InvalidOperationException with the inner
        // message appended.
        try
        {
            // Overall progress is split 0 to 0.45 for extraction, 0.45 to 0.8 for statistics and
            // 0.8 to 1.0 for writing the file; each stage gets its own rescaled reporter.
            progress?.Report(0.0);

            // Process data models and extract data series
            var dataSeriesCollection = await ExtractDataSeriesAsync(dataModelsList, CreateProgressRange(progress, 0.0, 0.45));
            progress?.Report(0.45);

            // Calculate statistics for all data series
            var statisticalResults = CalculateStatistics(dataSeriesCollection, CreateProgressRange(progress, 0.45, 0.8));
            progress?.Report(0.8);

            // Create reference file based on input context
            var result = await CreateReferenceCutFileAsync(statisticalResults, dataModelsList, outputPath, fileNamePrefix, CreateProgressRange(progress, 0.8, 1.0));
            progress?.Report(1.0);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to generate reference file from data models: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads cut files one by one, and any file that throws or reads as null is skipped; it throws
    /// only when no file loads at all. Progress is the fraction of paths attempted, so 3 of 4 paths
    /// reports 0.75 whether or not they loaded.
    /// </summary>
    private async Task<List<BrameNiaDataModel>> LoadDataModelsAsync(IEnumerable<string> filePaths, IProgress<double>? progress = null)
    {
        var filePathsList = filePaths.ToList();
        if (!filePathsList.Any())
        {
            throw new ArgumentException("No file paths provided", nameof(filePaths));
        }

        List<BrameNiaDataModel> validModels = [];
        for (int i = 0; i < filePathsList.Count; i++)
        {
            string filePath = filePathsList[i];

            try
            {
                var dataModel = await CutFileOperations.ReadAllFromFileAsync(filePath);
                if (dataModel != null)
                {
                    validModels.Add(dataModel);
                }
            }
            catch
            {
                // Skip invalid models silently
            }

            progress?.Report(((double)(i + 1)) / filePathsList.Count);
        }

        if (!validModels.Any())
        {
            throw new InvalidOperationException("No valid cut files could be loaded");
        }

        return validModels;
    }

    private async Task<string> CreateReferenceCutFileAsync(Dictionary<Guid, List<StatisticalValues>> statisticalResults, List<BrameNiaDataModel> originalDataModels, string outputPath, string fileNamePrefix, IProgress<double>? progress = null)
    {
        // Create output file path
        var timestamp = DateTime.Now;
        // The local time in yyyyMMdd-HHmmss form separates files with the same prefix down to the
        // second, so two runs within one second get the same name.
        string fileName = $"{fileNamePrefix}_{timestamp:yyyyMMdd-HHmmss}_Reference.cut";
        // The path is built before the directory is ensured; CreateDirectory does nothing when the
        // directory already exists.
        string filePath = Path.Combine(outputPath, fileName);

        // Ensure directory exists
        Directory.CreateDirectory(outputPath);

        progress?.Report(0.0);

        // Create new data model for reference data
        var newDataModel = CreateReferenceDataModel(statisticalResults, originalDataModels, filePath, fileNamePrefix);
        // Building the model counts as 60% of this stage and the save as the remaining 40%.
        progress?.Report(0.6);

        // Save the reference file
        var saveResult = await CutFileOperations.SaveAsync(newDataModel, CreateProgressRange(progress, 0.6, 1.0));
        // Any result other than Ok stops here, before the database upsert, so no record is stored
        // for a file that failed to save.
        if (saveResult != DataModelSaveResult.Ok)
        {
            throw new InvalidOperationException($"Failed to save reference cut file: {saveResult}");
        }

        // Insert to database
        await _recordDatabase.UpsertDataModelAsync(newDataModel);

        // This is the same full path that was stored on the model as FilePath.
        return filePath;
    }

    /// <summary>
    /// Assembles the reference model in memory: it flags the model as a reference, names it from
    /// the prefix and records the source count. It then fills in metadata and the statistical
    /// series; nothing is written to disk here.
    /// </summary>
    private BrameNiaDataModel CreateReferenceDataModel(
        Dictionary<Guid, List<StatisticalValues>> statisticalResults,
        List<BrameNiaDataModel> originalDataModels,
        string filePath,
        string fileNamePrefix)
    {
        // Create a new data model
        var newDataModel = BrameNiaDataModel.CreateNew();
        newDataModel.IsReference = true;
        newDataModel.Name = fileNamePrefix + " Reference Analysis";
        newDataModel.FilePath = filePath;
        newDataModel.Description = $"Statistical reference generated from {originalDataModels.Count} cut files";

        // Set metadata
        SetMetadata(newDataModel, originalDataModels);

        // Create statistical data series
        CreateStatisticalDataSeries(newDataModel, statisticalResults, originalDataModels);

        return newDataModel;
    }

    private void SetMetadata(BrameNiaDataModel newDataModel, List<BrameNiaDataModel> originalDataModels)
    {
        // The first model is the template for system, tool, process and tags, and elsewhere for
        // parameter names.
        var referenceModel = originalDataModels.First();

        // Create InCut POI
        var inCutGuid = Guid.Parse("399dbd91-fe46-4a22-b58f-046cf603dae7");
        // Follows the same rule as ExtractDataSeriesAsync: take the first InCut point per model,
        // use zero when none exists, and keep the maximum. Because the series were aligned to that
        // maximum, the reference InCut point falls where all aligned InCut points meet; InCut
        // times of 2s and 5s give 5s.
        var maxInCutTime = originalDataModels.Select(dataModel =>
            dataModel.PointsOfInterests
                .FirstOrDefault(poi => poi.TypeId.HasValue && poi.TypeId.Value == inCutGuid)?.Timestamp ?? TimeSpan.Zero)
            .Max();

        newDataModel.PointsOfInterests.Add(new PointOfInterest
        {
            TypeId = inCutGuid,
            Timestamp = maxInCutTime,
            Description = "Reference In-Cut Point"
        });

        newDataModel.System = referenceModel.System;
        newDataModel.Tool = referenceModel.Tool;
        // Process is deep-cloned with protobuf-net before the two assignments below change it, so
        // the template model's Process keeps its values.
        newDataModel.Process = ProtoBuf.Serializer.DeepClone(referenceModel.Process);
        // ComponentName is set before PartNumber is overwritten, so it uses the original part
        // number; reversing the two lines would produce a doubled "Ref Ref" prefix.
        newDataModel.Process.ComponentName = "Ref " + referenceModel.Process.PartNumber + " and " + referenceModel.Process.OperationId;
        newDataModel.Process.PartNumber = "Ref " + referenceModel.Process.PartNumber;

        // ToList builds a new list, so adding the two reference tags leaves the template's tags as
        // they were; a null tag collection starts from an empty list.
        var tags = referenceModel.Tags?.ToList() ?? new List<string>();
        tags.AddRange(["Reference", "StatisticalAnalysis"]);
        newDataModel.Tags = tags;

        // Only sources that have an Id are listed, so this can hold fewer entries than the file
        // count in the description.
        newDataModel.ReferenceDataModelSourceIds = [.. originalDataModels
            .Where(dm => dm.Id.HasValue)
            .Select(dm => dm.Id!.Value)];
    }

    /// <summary>
    /// Adds one description and one series per measure for each parameter, so two parameters with
    /// statistics give fourteen of each. Parameters whose statistics list is empty get none. Names
    /// are looked up by type id among the first model's relevant descriptions, and duplicate type
    /// ids there would make ToDictionary throw.
    /// </summary>
    private void CreateStatisticalDataSeries(BrameNiaDataModel newDataModel, Dictionary<Guid, List<StatisticalValues>> statisticalResults, List<BrameNiaDataModel> originalDataModels)
    {
        // Create statistical measures
        var statisticalMeasures = new[] { "Mean", "Std", "Median", "Min", "Max", "Q1", "Q3" };

        // Create lookup for parameter names
        var parameterNamesLookup = originalDataModels.First().DataDescriptions
            .Where(IsRelevantDataDescription)
            .ToDictionary(dd => dd.DataTypeId, dd => dd.Description);

        // Create data series for each parameter and statistical measure
        foreach (var (paramGuid, statisticalData) in statisticalResults)
        {
            if (statisticalData.Any())
            {
                // When no description in the first model matches, the name falls back to "Param_"
                // plus the first eight hex digits of the id in N format.
                var parameterName = parameterNamesLookup.TryGetValue(paramGuid, out var name)
                    ? name
                    : "Param_" + paramGuid.ToString("N")[..8];

                foreach (var measure in statisticalMeasures)
                {
                    var dataDescription = CreateDataDescription(parameterName, measure, statisticalData);
                    // All seven descriptions of one parameter share that parameter's type id and
                    // differ by their Description suffix and their own DataSeriesId.
                    dataDescription.DataTypeId = paramGuid;

                    newDataModel.DataDescriptions.Add(dataDescription);
                    var dataSeries = CreateDataSeries(statisticalData, measure);
                    // The series is registered under the new description's DataSeriesId, which
                    // links each description to its values.
                    newDataModel.DataSeries.Add(dataDescription.DataSeriesId.GetValueOrDefault(), dataSeries);
                }
            }
        }
    }

    /// <summary>
    /// Describes one measure series as doubles on a timespan clock. SamplePeriod is the mean
    /// spacing of the statistic timestamps: five values from 0s to 10s give 10s / 4 = 2.5s. With a
    /// single value it is left unset.
    /// </summary>
    private DataDescription CreateDataDescription(string parameterName, string measure, List<StatisticalValues> statisticalValues)
    {
        var dataDescription = DataDescription.CreateNew();
        dataDescription.Description = $"{parameterName}_{measure}";
        dataDescription.Classification = DataClassification.Statistics;
        dataDescription.UnderlyingDataTypeEnum = DataType.Double;
        dataDescription.ClockSourceType = ClockType.Timespan;
        dataDescription.NumberOfSamples = statisticalValues.Count;

        if (statisticalValues.Count > 1)
        {
            var duration = statisticalValues.Last().Timestamp - statisticalValues.First().Timestamp;
            dataDescription.SamplePeriod = TimeSpan.FromTicks(duration.Ticks / (statisticalValues.Count - 1));
        }

        return dataDescription;
    }

    /// <summary>
    /// Values are produced only when the Lazy is first read, and then on the thread pool; each
    /// point carries the chosen measure at the statistic's timestamp. An unknown measure name
    /// yields 0.0, which the seven names used above never reach.
    /// </summary>
    private Lazy<Task<IList<IDataPoint>>> CreateDataSeries(List<StatisticalValues> statisticalValues, string measure) =>
        new(() => Task.Run(() =>
        {
            List<IDataPoint> dataPoints = new();

            foreach (var stat in statisticalValues)
            {
                double value = measure switch
                {
                    "Mean" => stat.Mean,
                    "Std" => stat.Std,
                    "Median" => stat.Median,
                    "Min" => stat.Min,
                    "Max" => stat.Max,
                    "Q1" => stat.Q1,
                    "Q3" => stat.Q3,
                    _ => 0.0
                };

                dataPoints.Add(new DataPoint<double>(stat.Timestamp, value));
            }

            return (IList<IDataPoint>)dataPoints;
        }));

    // Async method to extract all data series as time-value pairs, aligned on the latest InCut time
    private async Task<IDictionary<Guid, IList<IEnumerable<KeyValuePair<TimeSpan, double>>>>> ExtractDataSeriesAsync(
        IEnumerable<BrameNiaDataModel> dataModels,
        IProgress<double>? progress = null)
    {
        var dataSeriesCollection = new Dictionary<Guid, IList<IEnumerable<KeyValuePair<TimeSpan, double>>>>();

        var dataModelsList = dataModels.ToList();

        // Empty input gives an empty map, which CalculateStatistics turns into an empty result.
        if (!dataModelsList.Any())
        {
            return dataSeriesCollection;
        }

        // Find the InCut time for each data model and the maximum InCut time
        var inCutGuid = Guid.Parse("399dbd91-fe46-4a22-b58f-046cf603dae7");
        // A model without an InCut point counts as having InCut at zero. The list keeps model
        // order, so index i below matches dataModelsList[i].
        var inCutTimes = dataModelsList.Select(dataModel =>
            dataModel.PointsOfInterests
                .FirstOrDefault(poi => poi.TypeId.HasValue && poi.TypeId.Value == inCutGuid)?.Timestamp ?? TimeSpan.Zero)
            .ToList();

        var maxInCutTime = inCutTimes.Max();

        // Get relevant data descriptions from the first model
        var firstModel = dataModelsList.First();
        // Only the first model's relevant descriptions decide which parameters are extracted;
        // parameters found only in other models are ignored.
        var relevantDataDescriptions = firstModel.DataDescriptions
            .Where(IsRelevantDataDescription)
            .ToList();

        for (int i = 0; i < dataModelsList.Count; i++)
        {
            var dataModel = dataModelsList[i];
            // The offset is zero or negative, so subtracting it moves samples later. For example,
            // InCut at 2s with a maximum of 5s gives -3s, and a sample at 2s lands at 5s.
            var timeOffset = inCutTimes[i] - maxInCutTime;

            // Extract data for each relevant data description
            foreach (var refDescription in relevantDataDescriptions)
            {
                // Find corresponding data description in current model
                var dataDescription = dataModel.DataDescriptions
                    .FirstOrDefault(dd => dd.Description == refDescription.Description);

                // Descriptions are matched by their Description text, not by id. A model with no
                // match, or whose match has no type id, adds no series for that parameter, so a
                // parameter's list can hold fewer series than there are models.
                if (dataDescription?.DataTypeId.HasValue == true)
                {
                    try
                    {
                        // Only Item2 of the returned tuple, the time-value pairs, is used.
                        var dataSeriesValues = (await dataModel.GetDataSeriesValuesByDataDescriptionAsync(dataDescription)).Item2;

                        // The Select is deferred, so the shift is applied each time the series is
                        // enumerated later during the statistics step.
                        var normalizedData = dataSeriesValues
                            .Select(pair => new KeyValuePair<TimeSpan, double>(pair.Key - timeOffset, pair.Value));

                        // Series are grouped under the first model's type id, so data for one
                        // parameter from all models shares one key.
                        var dataTypeId = refDescription.DataTypeId!.Value;

                        if (!dataSeriesCollection.ContainsKey(dataTypeId))
                        {
                            dataSeriesCollection[dataTypeId] = new List<IEnumerable<KeyValuePair<TimeSpan, double>>>();
                        }

                        dataSeriesCollection[dataTypeId].Add(normalizedData);
                    }
                    catch
                    {
                        // Skip failed parameters
                    }
                }
            }

            // Progress counts models, so with four models each finished model adds 0.25.
            progress?.Report(((double)(i + 1)) / dataModelsList.Count);
        }

        return dataSeriesCollection;
    }

    // Helper methods
    private bool IsRelevantDataDescription(DataDescription dataDescription) =>
        (dataDescription.Classification != DataClassification.Clock) &&
        (dataDescription.Classification != DataClassification.Raw) && // Raw channels share their type id, by which the reference keeps its series
        (dataDescription.DataTypeId != Guid.Parse("a29bd1dd-aef4-4bc1-a4de-9b4873bd9994")) && // Time
        (!dataDescription.ExternalServiceSourceId.HasValue);

    /// <summary>
    /// For each type id, builds one time grid over all its series, interpolates every series onto
    /// that grid and computes statistics at each grid point. Ids that have no series or no samples
    /// map to an empty list.
    /// </summary>
    private Dictionary<Guid, List<StatisticalValues>> CalculateStatistics(
        IDictionary<Guid, IList<IEnumerable<KeyValuePair<TimeSpan, double>>>> dataSeriesCollection,
        IProgress<double>? progress = null)
    {
        var statisticalResults = new Dictionary<Guid, List<StatisticalValues>>();

        if (!dataSeriesCollection.Any())
        {
            progress?.Report(1.0);
            return statisticalResults;
        }

        var dataTypeIds = dataSeriesCollection.Keys.ToList();

        for (int i = 0; i < dataTypeIds.Count; i++)
        {
            var dataTypeId = dataTypeIds[i];
            var dataSeriesList = dataSeriesCollection[dataTypeId];

            if (dataSeriesList?.Any() == true)
            {
                var commonTimestamps = GetReferenceTimeStamps(dataSeriesList);

                if (commonTimestamps.Any())
                {
                    // Interpolate all series to the same timestamps
                    var interpolatedData = InterpolateAllSeries(dataSeriesList, commonTimestamps);

                    // Calculate statistics at each timestamp
                    var statisticalData = CalculateStatisticalValues(commonTimestamps, interpolatedData);

                    statisticalResults[dataTypeId] = statisticalData;
                }
                else
                {
                    statisticalResults[dataTypeId] = [];
                }
            }
            else
            {
                statisticalResults[dataTypeId] = [];
            }

            // Progress counts type ids, not samples.
            progress?.Report(((double)(i + 1)) / dataTypeIds.Count);
        }

        return statisticalResults;
    }

    /// <summary>
    /// The grid runs from the earliest to the latest sample across all series, with as many points
    /// as the longest series. Samples from 0s to 10s with a longest series of 5 give a step of
    /// 2.5s: 0, 2.5, 5, 7.5 and 10s. Ticks are divided as integers, so the last point can fall a
    /// few ticks short of the maximum.
    /// </summary>
    private List<TimeSpan> GetReferenceTimeStamps(IList<IEnumerable<KeyValuePair<TimeSpan, double>>> dataSeriesList)
    {
        if (!dataSeriesList.Any())
        {
            return [];
        }

        var allTimestamps = dataSeriesList
            .SelectMany(series => series.Select(pair => pair.Key))
            .ToList();

        if (!allTimestamps.Any())
        {
            return [];
        }

        var minTime = allTimestamps.Min();
        var maxTime = allTimestamps.Max();
        // Count() enumerates each deferred series again. If no series has two samples, the grid is
        // the single earliest time.
        var maxSeriesLength = dataSeriesList.Max(series => series.Count());

        if (maxSeriesLength < 2)
        {
            return [minTime];
        }

        var timeStep = (maxTime - minTime).Ticks / (maxSeriesLength - 1);
        var commonTimestamps = new List<TimeSpan>(maxSeriesLength);

        for (int i = 0; i < maxSeriesLength; i++)
        {
            commonTimestamps.Add(minTime + TimeSpan.FromTicks(timeStep * i));
        }

        return commonTimestamps;
    }

    private List<List<double>> InterpolateAllSeries(IList<IEnumerable<KeyValuePair<TimeSpan, double>>> dataSeriesList, List<TimeSpan> referenceTimeStamps)
    {
        var interpolatedData = new List<List<double>>(dataSeriesList.Count);

        foreach (var series in dataSeriesList)
        {
            var interpolatedSeries = InterpolateSeries(series, referenceTimeStamps);
            interpolatedData.Add(interpolatedSeries);
        }

        return interpolatedData;
    }

    /// <summary>
    /// Resamples one series onto the grid by linear interpolation over its points sorted by time.
    /// For example, points (0s, 10) and (2s, 20) at 0.5s give a weight of 0.25 and a value of 12.5.
    /// </summary>
    private List<double> InterpolateSeries(IEnumerable<KeyValuePair<TimeSpan, double>> series, List<TimeSpan> referenceTimeStamps)
    {
        var sortedPoints = series.OrderBy(pair => pair.Key).ToArray();
        var result = new List<double>(referenceTimeStamps.Count);

        // An empty series yields 0.0 at every grid point, and a single point yields its own value
        // everywhere.
        if (sortedPoints.Length == 0)
        {
            result.AddRange(Enumerable.Repeat(0.0, referenceTimeStamps.Count));
            return result;
        }

        if (sortedPoints.Length == 1)
        {
            var singleValue = sortedPoints[0].Value;
            result.AddRange(Enumerable.Repeat(singleValue, referenceTimeStamps.Count));
            return result;
        }

        var firstValue = sortedPoints[0].Value;
        var lastValue = sortedPoints[^1].Value;

        // Grid times at or before the first sample take its value, and those at or after the last
        // take the last value, with no extrapolation. This also means the search below only runs
        // for times strictly inside the sampled range.
        foreach (var timestamp in referenceTimeStamps)
        {
            // Handle boundaries early
            if (timestamp <= sortedPoints[0].Key)
            {
                result.Add(firstValue);
                continue;
            }
            else if (timestamp >= sortedPoints[^1].Key)
            {
                result.Add(lastValue);
                continue;
            }

            // Binary search for surrounding points: O(log n) instead of O(n)
            int left = 0, right = sortedPoints.Length - 1;
            // If the search ends without a match, right is the last index with a smaller key and
            // left = right + 1 is the first with a larger key; the boundary checks above keep both
            // indexes in range.
            bool exactMatch = false;

            // First check for exact match in middle range
            while (left <= right)
            {
                int mid = (left + right) / 2;

                if (sortedPoints[mid].Key == timestamp)
                {
                    result.Add(sortedPoints[mid].Value);
                    exactMatch = true;
                    break;
                }
                else if (sortedPoints[mid].Key < timestamp)
                    left = mid + 1;
                else
                    right = mid - 1;
            }

            if (exactMatch)
            {
                continue;
            }

            // Interpolate between surrounding points
            var lowerPoint = sortedPoints[right];
            var upperPoint = sortedPoints[left];

            // The keys at right and left differ because the timestamp lies strictly between them,
            // so timeDiff is never zero, even when the series has duplicate keys.
            var timeDiff = (upperPoint.Key - lowerPoint.Key).TotalMilliseconds;
            var weight = (timestamp - lowerPoint.Key).TotalMilliseconds / timeDiff;
            var interpolatedValue = lowerPoint.Value + (upperPoint.Value - lowerPoint.Value) * weight;

            result.Add(interpolatedValue);
        }

        return result;
    }

    /// <summary>
    /// Builds one StatisticalValues per grid index from the values of every series at that index.
    /// Each interpolated series holds one value per grid time, so the length guard and the empty
    /// check only matter for inputs of another shape.
    /// </summary>
    private List<StatisticalValues> CalculateStatisticalValues(List<TimeSpan> referenceTimeStamps, List<List<double>> interpolatedSeries)
    {
        var statisticalResults = new List<StatisticalValues>(referenceTimeStamps.Count);

        for (int i = 0; i < referenceTimeStamps.Count; i++)
        {
            var valuesAtTimestamp = new List<double>(interpolatedSeries.Count);

            foreach (var series in interpolatedSeries)
            {
                if (i < series.Count)
                {
                    valuesAtTimestamp.Add(series[i]);
                }
            }

            if (valuesAtTimestamp.Count > 0)
            {
                statisticalResults.Add(StatisticalValues.FromValues(referenceTimeStamps[i], valuesAtTimestamp));
            }
        }

        return statisticalResults;
    }

    /// <summary>
    /// Returns a reporter that maps a stage's 0 to 1 onto start to end of the parent, or null when
    /// there is no parent. For example, start 0.45, end 0.8 and a stage value of 0.5 report 0.625.
    /// Progress&lt;double&gt; invokes the handler through the synchronization context captured when
    /// it is created.
    /// </summary>
    private IProgress<double>? CreateProgressRange(IProgress<double>? baseProgress, double start, double end)
    {
        return baseProgress == null ? null : new Progress<double>(value =>
        {
            var mappedValue = start + (end - start) * value;
            baseProgress.Report(mappedValue);
        });
    }
}
