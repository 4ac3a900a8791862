using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>
/// Loads Mean/Std reference data from a recorded CutFile.
/// 
/// Architecture:
/// - Data Descriptions come with either "_Mean" or "_Std" in the Description field
/// - Both pairs share the same DataTypeId
/// - The CutFile is loaded via CutFileOperations.ReadAllFromFileAsync
/// - Time normalization is handled via InCut POI detection
/// </summary>
internal sealed class ReferenceDataLoader : IReferenceDataLoader
{
    /// <summary>
    /// PointOfInterest type identifier for InCut events.
    /// This GUID identifies the start of the cutting process (plunge/first contact).
    /// </summary>
    private static readonly Guid InCutGuid = Guid.Parse("399dbd91-fe46-4a22-b58f-046cf603dae7");

    /// <summary>
    /// Loads reference data for specified DataTypeIds from a recording.
    /// </summary>
    public async Task<List<ReferenceDataResult>> LoadReferenceDataAsync(
        RecordingIndex recording,
        IEnumerable<string> dataTypeIds,
        CancellationToken cancellationToken = default)
    {
        var dataTypeIdList = dataTypeIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();

        if (dataTypeIdList.Count == 0)
        {
            Log.Write(LogLevel.Information, "No data type IDs provided for reference data loading");
            return new List<ReferenceDataResult>();
        }

        if (string.IsNullOrWhiteSpace(recording.Path))
        {
            Log.Write(LogLevel.Warning, "Recording path is null or empty");
            return new List<ReferenceDataResult>();
        }

        BrameNiaDataModel? dataModel;
        try
        {
            dataModel = await CutFileOperations.ReadAllFromFileAsync(recording.Path, null);
        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Warning, $"Failed to read recording file '{recording.Path}': {ex.Message}");
            return new List<ReferenceDataResult>();
        }

        if (dataModel == null)
        {
            Log.Write(LogLevel.Warning, "Failed to load data model");
            return new List<ReferenceDataResult>();
        }

        // Find InCut POI timestamp for normalization
        double firstInCutTimestamp = GetFirstInCutTimestamp(dataModel);

        // Build lookup of data descriptions by DataTypeId
        // Each DataTypeId has 2 descriptions: one with "_Mean" in Description, one with "_Std"
        var dataDescriptionsByTypeId = dataModel.DataDescriptions
            .Where(dd => dd.DataTypeId.HasValue)
            .GroupBy(dd => dd.DataTypeId!.Value.ToString())
            .ToDictionary(
                g => g.Key,
                g => new DataDescriptionPair
                {
                    Mean = g.FirstOrDefault(dd => dd.Description?.Contains("_Mean") == true),
                    Std = g.FirstOrDefault(dd => dd.Description?.Contains("_Std") == true)
                });

        var results = new List<ReferenceDataResult>();

        foreach (var dataTypeId in dataTypeIdList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var result = await ProcessDataTypeAsync(
                    dataTypeId,
                    dataModel,
                    dataDescriptionsByTypeId,
                    firstInCutTimestamp,
                    cancellationToken);

                if (result != null)
                {
                    results.Add(result);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, $"Failed to process data type '{dataTypeId}': {ex.Message}");
            }
        }

        return results.ToList();
    }

    /// <summary>
    /// Finds the timestamp of the first InCut POI (start of cutting).
    /// </summary>
    private static double GetFirstInCutTimestamp(BrameNiaDataModel dataModel)
    {
        try
        {
            if (dataModel.PointsOfInterests == null || !dataModel.PointsOfInterests.Any())
            {
                Log.Write(LogLevel.Information, "No points of interest available, using timestamp 0");
                return 0;
            }

            var inCutPoi = dataModel.PointsOfInterests
                .Where(poi => poi.TypeId == InCutGuid)
                .MinBy(poi => poi.Timestamp); // First InCut event

            double firstInCut = inCutPoi?.Timestamp?.TotalSeconds ?? 0;
            Log.Write(LogLevel.Debug, $"First InCut timestamp: {firstInCut}s");
            return firstInCut;
        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Information, $"Failed to find InCut POI, using 0: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Processes a single data type: extracts Mean and Std series and converts to ReferenceDataResult.
    /// </summary>
    private static async Task<ReferenceDataResult?> ProcessDataTypeAsync(
        string dataTypeId,
        BrameNiaDataModel dataModel,
        Dictionary<string, DataDescriptionPair> dataDescriptionsByTypeId,
        double firstInCutTimestamp,
        CancellationToken cancellationToken)
    {
        // Get the Mean/Std description pair for this DataTypeId
        if (!dataDescriptionsByTypeId.TryGetValue(dataTypeId, out var descriptionPair))
        {
            Log.Write(LogLevel.Information, $"No data descriptions found for DataTypeId '{dataTypeId}'");
            return null;
        }

        if (descriptionPair.Mean == null || descriptionPair.Std == null)
        {
            Log.Write(LogLevel.Information, $"Missing Mean or Std description for DataTypeId '{dataTypeId}'");
            return null;
        }

        // Extract Mean and Std series separately
        cancellationToken.ThrowIfCancellationRequested();
        var (_, meanData) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(descriptionPair.Mean);
        var (_, stdData) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(descriptionPair.Std);

        if (meanData == null || stdData == null)
        {
            Log.Write(LogLevel.Information, $"Null data series returned for DataTypeId '{dataTypeId}'");
            return null;
        }

        // Convert KeyValuePairs to separate Mean/Std arrays with normalized timestamps
        // We'll use Mean timestamps as the primary series, and extract matching Std values
        var (timestamps, meanValues, stdValues) = ExtractReferenceValues(
            meanData,
            stdData,
            firstInCutTimestamp);

        if (timestamps.Length == 0)
        {
            Log.Write(LogLevel.Information, $"No data points found for DataTypeId '{dataTypeId}'");
            return null;
        }

        Log.Write(LogLevel.Debug, $"Loaded {timestamps.Length} data points for DataTypeId '{dataTypeId}'");

        return new ReferenceDataResult
        {
            DataTypeId = dataTypeId,
            Timestamps = timestamps,
            MeanValues = meanValues,
            StdValues = stdValues,
            FirstInCutTimestamp = firstInCutTimestamp
        };
    }

    /// <summary>
    /// Extracts Mean/Std arrays from KeyValuePair enumerations and normalizes timestamps.
    /// </summary>
    private static (double[] timestamps, double[] meanValues, double[] stdValues) ExtractReferenceValues(
        IEnumerable<KeyValuePair<TimeSpan, double>> meanData,
        IEnumerable<KeyValuePair<TimeSpan, double>> stdData,
        double firstInCutTimestamp)
    {
        // ToList once — reused for both counting and indexing.
        var meanList = meanData as IList<KeyValuePair<TimeSpan, double>> ?? meanData.ToList();
        var stdList = stdData as IList<KeyValuePair<TimeSpan, double>> ?? stdData.ToList();

        int count = Math.Min(meanList.Count, stdList.Count);

        if (count == 0)
            return (Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>());

        var timestamps = new double[count];
        var meanValues = new double[count];
        var stdValues = new double[count];

        for (int i = 0; i < count; i++)
        {
            double rawTs = meanList[i].Key.TotalSeconds;
            // Validate timestamps match (should be same for Mean and Std)
            if (Math.Abs(rawTs - stdList[i].Key.TotalSeconds) > 0.001)
            {
                Log.Write(LogLevel.Debug, $"Timestamp mismatch at index {i}: Mean={rawTs}s, Std={stdList[i].Key.TotalSeconds}s");
            }

            timestamps[i] = rawTs - firstInCutTimestamp;
            meanValues[i] = meanList[i].Value;
            stdValues[i] = stdList[i].Value;
        }

        return (timestamps, meanValues, stdValues);
    }
}

/// <summary>
/// Pairs Mean and Std DataDescriptions for a single DataTypeId.
/// </summary>
internal sealed record DataDescriptionPair
{
    public DataDescription? Mean { get; init; }
    public DataDescription? Std { get; init; }
}
