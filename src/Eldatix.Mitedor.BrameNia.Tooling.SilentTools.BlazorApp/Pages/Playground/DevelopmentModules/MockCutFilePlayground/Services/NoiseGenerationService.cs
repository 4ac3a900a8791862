/*
 * Builds noisy copies of a ground-truth data model, either one preview or a batch of numbered
 * models that each get a file path. Both entry points validate the parameters and copy the model's
 * metadata and points of interest. They then register one lazily computed series for each raw
 * source series. Noise is generated only when a series' Lazy value is first read, from the source
 * series and the parameters captured at registration. The chosen algorithm runs over an index
 * window found by binary search on timestamps, with a random generator seeded for each series.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Services;

public static class NoiseGenerationService
{
    /// <summary>
    /// Passes the caller's parameters object itself, uncloned, with seed offset zero. Because
    /// series are computed lazily, changes to that object before a series is first read still take
    /// effect.
    /// </summary>
    public static async Task<BrameNiaDataModel> CreatePreviewWithNoiseAsync(
        BrameNiaDataModel groundTruthModel,
        NoiseParameters parameters)
    {
        var validation = parameters.Validate();
        if (!validation.IsValid)
        {
            throw new ArgumentException(validation.ErrorMessage);
        }

        var previewModel = await CreateDataModelCopyAsync(groundTruthModel,
            "Preview with Noise",
            "Preview model with applied noise and outliers");

        await ApplyNoiseToDataModelAsync(previewModel, groundTruthModel, parameters);

        return previewModel;
    }

    /// <summary>
    /// Each model i (zero-based) gets seed offset i and its own parameter copy, randomized when
    /// UseRandomTimeRanges is set. Throws ArgumentException for invalid parameters or a count of
    /// zero or less.
    /// </summary>
    public static async Task<IEnumerable<BrameNiaDataModel>> GenerateMultipleModelsAsync(
        BrameNiaDataModel groundTruthModel,
        NoiseParameters parameters,
        int count,
        string outputPath)
    {
        var validation = parameters.Validate();
        if (!validation.IsValid)
        {
            throw new ArgumentException(validation.ErrorMessage);
        }

        if (count <= 0)
        {
            throw new ArgumentException("Count must be positive");
        }

        if (!Directory.Exists(outputPath))
        {
            Directory.CreateDirectory(outputPath);
        }

        var generatedModels = new List<BrameNiaDataModel>();
        var baseName = groundTruthModel.Name ?? "MockData";
        // Read once, so every file name in the batch shares one timestamp and differs only in the
        // five-digit counter; the third model ends in -00003.cut.
        var now = DateTime.Now;

        for (int i = 0; i < count; i++)
        {
            var modelName = $"{baseName}-{now:yyyyMMdd-HHmmss}-{(i + 1):D5}.cut";
            var filePath = Path.Combine(outputPath, modelName);

            var newModel = await CreateDataModelCopyAsync(groundTruthModel,
                $"{groundTruthModel.Name} - Mock {i + 1}",
                $"Generated from {groundTruthModel.Name} with synthetic noise");

            newModel.FilePath = filePath;

            var modelParameters = parameters.UseRandomTimeRanges
                ? CreateRandomizedParameters(parameters, i)
                : CloneParameters(parameters);

            await ApplyNoiseToDataModelAsync(newModel, groundTruthModel, modelParameters, i);

            generatedModels.Add(newModel);
        }

        return generatedModels;
    }

    /// <summary>
    /// Copies only metadata and points of interest; ApplyNoiseToDataModelAsync fills
    /// DataDescriptions and DataSeries afterwards. It drops external service event points and
    /// rebuilds the rest as new objects with their own comment lists. Remapping their DataSeriesId
    /// later therefore leaves the source points untouched.
    /// </summary>
    private static async Task<BrameNiaDataModel> CreateDataModelCopyAsync(
        BrameNiaDataModel source,
        string name,
        string description)
    {
        var newModel = BrameNiaDataModel.CreateNew();
        newModel.Name = name;
        newModel.Description = description + $" {source.Id}";
        newModel.System = source.System;
        newModel.ProcessStatuses = source.ProcessStatuses;
        newModel.PointsOfInterests = source.PointsOfInterests.Where(poi => poi.Source != PointOfInterestSource.ExternalServiceEvents)
            .Select(poi => new PointOfInterest
            {
                StorageTimestamp = poi.StorageTimestamp,
                Timestamp = poi.Timestamp,
                Name = poi.Name,
                Source = poi.Source,
                Description = poi.Description,
                TypeId = poi.TypeId,
                DataSeriesId = poi.DataSeriesId,
                Comments = poi.Comments.ToList(),
                ValueNumber = poi.ValueNumber,
                ValueString = poi.ValueString,
                ExternalServiceInstanceId = poi.ExternalServiceInstanceId,
                ExternalServiceInstanceName = poi.ExternalServiceInstanceName,
                ExternalServiceTypeId = poi.ExternalServiceTypeId
            }).ToList();
        newModel.Process = source.Process;
        // A null tag list counts as empty, and the Generated and Noise tags are always appended.
        newModel.Tags = (source.Tags ?? new List<string>()).Concat(["Generated", "Noise"]).ToList();
        newModel.Tool = source.Tool;
        newModel.PurposeId = source.PurposeId;

        return newModel;
    }

    /// <summary>
    /// Carries over only Raw series. For each one it adds a description copy and moves target
    /// points of interest from the source series id to the copy's id. It then registers, under the
    /// copy's id, a Lazy task that reads the source series on first access. The source model must
    /// stay readable until every generated series has been read.
    /// </summary>
    private static async Task ApplyNoiseToDataModelAsync(
        BrameNiaDataModel targetModel,
        BrameNiaDataModel sourceModel,
        NoiseParameters parameters,
        int seedOffset = 0)
    {
        int currentSeriesIndex = 0;
        foreach (var dataSeriesDescription in sourceModel.DataDescriptions.Where(dd => dd.Classification == DataClassification.Raw))
        {
            var dataSeriesDescriptionCopy = CreateDataDescriptionCopy(dataSeriesDescription);
            targetModel.DataDescriptions.Add(dataSeriesDescriptionCopy);
            foreach(var poi in targetModel.PointsOfInterests.Where(p => p.DataSeriesId == dataSeriesDescription.DataSeriesId))
            {
                poi.DataSeriesId = dataSeriesDescriptionCopy.DataSeriesId;
            }

            // The post-increment captures this series' index before advancing and adds the model
            // offset; with seedOffset 2, the first series gets 2 and the second gets 3. A local is
            // needed because the lambda runs later.
            var seriesForClosure = currentSeriesIndex++ + seedOffset;

            targetModel.DataSeries.Add(dataSeriesDescriptionCopy.DataSeriesId.GetValueOrDefault(),
                new Lazy<Task<IList<IDataPoint>>>(async () =>
                {
                    var sourceDataPoints = (await sourceModel.DataSeries[dataSeriesDescription.DataSeriesId.GetValueOrDefault()].Value).ToList();
                    if (!sourceDataPoints.Any())
                    {
                        return new List<IDataPoint>();
                    }

                    var timeRange = CalculateTimeRangeIndices(sourceDataPoints, parameters);
                    return await GenerateSeriesWithNoiseAsync(sourceDataPoints, parameters, timeRange, seriesForClosure);
                }));
        }
    }
    
    private static DataDescription CreateDataDescriptionCopy(DataDescription source)
    {
        var dataDescription = DataDescription.CreateNew();
        dataDescription.ReferenceTime = source.ReferenceTime;
        dataDescription.SensorIndex = source.SensorIndex;
        dataDescription.BufferSize = source.BufferSize;
        dataDescription.Description = source.Description;
        dataDescription.ElectronicSourceDeviceIds = source.ElectronicSourceDeviceIds;
        dataDescription.Classification = source.Classification;
        dataDescription.DataTypeId = source.DataTypeId;
        // The copy is typed as double whatever the source type, matching the DataPoint<double>
        // values the noise methods return.
        dataDescription.UnderlyingDataTypeEnum = DataType.Double;
        dataDescription.SamplePeriod = source.SamplePeriod;
        dataDescription.ClockSourceType = source.ClockSourceType;
        dataDescription.NumberOfSamples = source.NumberOfSamples;
        dataDescription.UnitOfMeasurement = source.UnitOfMeasurement;

        return dataDescription;
    }

    private static async Task<IList<IDataPoint>> GenerateSeriesWithNoiseAsync(
        IList<IDataPoint> sourceDataPoints,
        NoiseParameters parameters,
        (int StartIndex, int EndIndex) timeRange,
        int seriesIndex)
    {
        return parameters.Algorithm switch
        {
            NoiseAlgorithm.WhiteNoise => ApplyWhiteNoise(sourceDataPoints, parameters, timeRange, seriesIndex),
            NoiseAlgorithm.GaussianProcess => ApplyGaussianProcess(sourceDataPoints, parameters, timeRange, seriesIndex),
            NoiseAlgorithm.RandomWalk => ApplyRandomWalkNoise(sourceDataPoints, parameters, timeRange, seriesIndex),
            _ => ApplyWhiteNoise(sourceDataPoints, parameters, timeRange, seriesIndex)
        };
    }

    /// <summary>
    /// For each point inside the window, every value gets an independent sample: standard normal ×
    /// NoiseStandardDeviation × NoiseAmplitude + NoiseOffset. With 0.001, 2.0 and 0, the effective
    /// deviation is 0.002. Points outside the window are still converted to double and copied.
    /// </summary>
    private static IList<IDataPoint> ApplyWhiteNoise(
        IList<IDataPoint> sourceDataPoints,
        NoiseParameters parameters,
        (int StartIndex, int EndIndex) timeRange,
        int seriesIndex)
    {
        var random = CreateRandom(parameters, seriesIndex);
        var result = new List<IDataPoint>(sourceDataPoints.Count);

        for (int i = 0; i < sourceDataPoints.Count; i++)
        {
            var dataPoint = sourceDataPoints[i];
            var values = dataPoint.Values.AsEnumerable().Select(ToDouble).ToArray();

            if (i >= timeRange.StartIndex && i <= timeRange.EndIndex)
            {
                for (int j = 0; j < values.Length; j++)
                {
                    var noise = random.NextGaussian() * parameters.NoiseStandardDeviation * parameters.NoiseAmplitude + parameters.NoiseOffset;
                    values[j] += noise;
                }
            }

            result.Add(new DataPoint<double>(dataPoint.Timestamp, values));
        }

        return result;
    }

    /// <summary>
    /// Produces correlated noise for each channel. Each in-range value gets rho × the previous
    /// noise, plus a fresh normal × GaussianSigma scaled by sqrt(1 − rho²), plus
    /// GaussianMeanOffset. Here rho = exp(−gap to the previous sample / length scale). For a 1 s
    /// gap and length scale 10, rho ≈ 0.905 and the fresh term scales by about 0.425, so nearby
    /// samples move together.
    /// </summary>
    private static IList<IDataPoint> ApplyGaussianProcess(
        IList<IDataPoint> sourceDataPoints,
        NoiseParameters parameters,
        (int StartIndex, int EndIndex) timeRange,
        int seriesIndex)
    {
        if (!sourceDataPoints.Any())
        {
            return new List<IDataPoint>();
        }

        var random = CreateRandom(parameters, seriesIndex);
        var result = new List<IDataPoint>(sourceDataPoints.Count);
        TimeSpan previousTimestamp = sourceDataPoints[0].Timestamp;
        double[] previousNoise = Array.Empty<double>();

        for (int i = 0; i < sourceDataPoints.Count; i++)
        {
            var dataPoint = sourceDataPoints[i];
            var values = dataPoint.Values.AsEnumerable().Select(ToDouble).ToArray();

            // Resets the carried noise to zeros when the channel count differs from the previous
            // point, including at the first point.
            if (previousNoise.Length != values.Length)
            {
                previousNoise = new double[values.Length];
            }

            if (i >= timeRange.StartIndex && i <= timeRange.EndIndex)
            {
                double deltaSeconds = (dataPoint.Timestamp - previousTimestamp).TotalSeconds;
                // Out-of-order timestamps give a negative gap. Clamping it to zero makes rho 1, so
                // the previous noise carries over with no fresh randomness; the first point,
                // compared with itself, has the same zero gap.
                if (deltaSeconds < 0d)
                {
                    deltaSeconds = 0d;
                }

                double lengthScale = Math.Max(1e-6, parameters.GaussianLengthScale);
                double rho = Math.Exp(-deltaSeconds / lengthScale);
                double innovationScale = Math.Sqrt(Math.Max(0d, 1d - rho * rho));

                for (int j = 0; j < values.Length; j++)
                {
                    var noise = rho * previousNoise[j] + innovationScale * (random.NextGaussian() * parameters.GaussianSigma) + parameters.GaussianMeanOffset;
                    values[j] += noise;
                    previousNoise[j] = noise;
                }
            }

            result.Add(new DataPoint<double>(dataPoint.Timestamp, values));
            // Updated on every point, in the window or not, so the first in-range gap is measured
            // from the sample just before it.
            previousTimestamp = dataPoint.Timestamp;
        }

        return result;
    }

    /// <summary>
    /// Keeps a running offset for each channel. Each in-range point adds a normal step (deviation
    /// RandomWalkStepStdDev, mean RandomWalkDrift) to the offset, then adds the whole offset to the
    /// value. Steps of 0.001 then 0.002 give offsets of 0.001 and 0.003. Points after the window
    /// keep their source values.
    /// </summary>
    private static IList<IDataPoint> ApplyRandomWalkNoise(
        IList<IDataPoint> sourceDataPoints,
        NoiseParameters parameters,
        (int StartIndex, int EndIndex) timeRange,
        int seriesIndex)
    {
        if (!sourceDataPoints.Any())
        {
            return new List<IDataPoint>();
        }

        var random = CreateRandom(parameters, seriesIndex);
        var result = new List<IDataPoint>(sourceDataPoints.Count);
        double[] walkingValues = Array.Empty<double>();

        for (int i = 0; i < sourceDataPoints.Count; i++)
        {
            var dataPoint = sourceDataPoints[i];
            var values = dataPoint.Values.AsEnumerable().Select(ToDouble).ToArray();

            if (walkingValues.Length != values.Length)
            {
                walkingValues = new double[values.Length];
            }

            if (i >= timeRange.StartIndex && i <= timeRange.EndIndex)
            {
                for (int j = 0; j < values.Length; j++)
                {
                    var step = random.NextGaussian() * parameters.RandomWalkStepStdDev + parameters.RandomWalkDrift;
                    walkingValues[j] += step;
                    values[j] += walkingValues[j];
                }
            }

            result.Add(new DataPoint<double>(dataPoint.Timestamp, values));
        }

        return result;
    }

    /// <summary>
    /// Turns offsets measured from the first timestamp into an inclusive index window. For samples
    /// every second from 0 to 9 s, with start 2.5 s and end 6 s, the start search gives 3 and the
    /// end search hits 6 exactly, so indices 3 to 6 get noise. Empty input returns (0, −1), which
    /// contains no index.
    /// </summary>
    private static (int StartIndex, int EndIndex) CalculateTimeRangeIndices(
        IList<IDataPoint> dataPoints,
        NoiseParameters parameters)
    {
        if (dataPoints.Count == 0)
        {
            return (0, -1);
        }

        var startTime = dataPoints[0].Timestamp;
        var endTime = dataPoints[^1].Timestamp;

        var applyStart = startTime.Add(parameters.TimeRangeStart);
        var applyEnd = parameters.TimeRangeEnd.HasValue
            ? startTime.Add(parameters.TimeRangeEnd.Value)
            : endTime;

        var startIndex = BinarySearchTimestamp(dataPoints, applyStart, true);
        var endIndex = BinarySearchTimestamp(dataPoints, applyEnd, false);

        startIndex = Math.Clamp(startIndex, 0, dataPoints.Count - 1);
        endIndex = Math.Clamp(endIndex, 0, dataPoints.Count - 1);

        // A window between two samples, say 2.2 s to 2.8 s, yields start 3 and end 2. Setting end
        // to start still applies noise to one point.
        if (endIndex < startIndex)
        {
            endIndex = startIndex;
        }

        return (startIndex, endIndex);
    }

    /// <summary>
    /// Returns an index whose timestamp equals the target if the search hits one. Otherwise, with
    /// findStart it returns the first index after the target, and without it the last index before
    /// the target. When no index qualifies, it defaults to the last index for a start and 0 for an
    /// end. Timestamps must ascend.
    /// </summary>
    private static int BinarySearchTimestamp(IList<IDataPoint> dataPoints, TimeSpan targetTime, bool findStart)
    {
        int left = 0;
        int right = dataPoints.Count - 1;
        int result = findStart ? dataPoints.Count - 1 : 0;

        while (left <= right)
        {
            int mid = left + (right - left) / 2;
            var midTime = dataPoints[mid].Timestamp;

            if (midTime == targetTime)
            {
                return mid;
            }

            if (midTime < targetTime)
            {
                if (!findStart)
                {
                    result = mid;
                }
                left = mid + 1;
            }
            else
            {
                if (findStart)
                {
                    result = mid;
                }
                right = mid - 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Copies every setting into a new instance, so changes made for one model never reach the
    /// caller's object.
    /// </summary>
    private static NoiseParameters CloneParameters(NoiseParameters parameters)
    {
        return new NoiseParameters
        {
            Algorithm = parameters.Algorithm,
            NoiseStandardDeviation = parameters.NoiseStandardDeviation,
            NoiseAmplitude = parameters.NoiseAmplitude,
            NoiseOffset = parameters.NoiseOffset,
            TimeRangeStart = parameters.TimeRangeStart,
            TimeRangeEnd = parameters.TimeRangeEnd,
            UseRandomTimeRanges = parameters.UseRandomTimeRanges,
            RandomSeed = parameters.RandomSeed,
            GaussianSigma = parameters.GaussianSigma,
            GaussianLengthScale = parameters.GaussianLengthScale,
            GaussianMeanOffset = parameters.GaussianMeanOffset,
            RandomWalkStepStdDev = parameters.RandomWalkStepStdDev,
            RandomWalkDrift = parameters.RandomWalkDrift
        };
    }

    /// <summary>
    /// Seeds with RandomSeed, or the tick count when unset, plus index × 7919, so a fixed seed
    /// gives the same variation for the same index. Only the chosen algorithm's settings change:
    /// deviations and amplitude scale by a factor in [0.5, 1.5), and the length scale by one in
    /// [0.75, 1.25). The mean offset shifts by up to ±0.005, and the drift by up to half the step
    /// deviation. TimeRangeStart becomes a value in [0, 10) seconds.
    /// </summary>
    private static NoiseParameters CreateRandomizedParameters(NoiseParameters baseParameters, int index)
    {
        var random = new Random((baseParameters.RandomSeed ?? Environment.TickCount) + index * 7919);
        var clone = CloneParameters(baseParameters);

        if (baseParameters.UseRandomTimeRanges)
        {
            clone.TimeRangeStart = TimeSpan.FromSeconds(random.NextDouble() * 10);
            clone.TimeRangeEnd = baseParameters.TimeRangeEnd;
        }

        switch (baseParameters.Algorithm)
        {
            case NoiseAlgorithm.WhiteNoise:
                clone.NoiseStandardDeviation = baseParameters.NoiseStandardDeviation * (0.5 + random.NextDouble());
                clone.NoiseAmplitude = baseParameters.NoiseAmplitude * (0.5 + random.NextDouble());
                break;
            case NoiseAlgorithm.GaussianProcess:
                clone.GaussianSigma = baseParameters.GaussianSigma * (0.5 + random.NextDouble());
                clone.GaussianLengthScale = baseParameters.GaussianLengthScale * (0.75 + random.NextDouble() * 0.5);
                clone.GaussianMeanOffset = baseParameters.GaussianMeanOffset + (random.NextDouble() - 0.5) * 0.01;
                break;
            case NoiseAlgorithm.RandomWalk:
                clone.RandomWalkStepStdDev = baseParameters.RandomWalkStepStdDev * (0.5 + random.NextDouble());
                clone.RandomWalkDrift = baseParameters.RandomWalkDrift + (random.NextDouble() - 0.5) * baseParameters.RandomWalkStepStdDev;
                break;
        }

        return clone;
    }

    /// <summary>
    /// With a seed set, uses RandomSeed + index × 997, so the same seed and index give the same
    /// sequence. Otherwise uses the tick count + index × 1543, which still separates series created
    /// within one tick.
    /// </summary>
    private static Random CreateRandom(NoiseParameters parameters, int seriesIndex)
    {
        if (parameters.RandomSeed.HasValue)
        {
            return new Random(parameters.RandomSeed.Value + seriesIndex * 997);
        }

        return new Random(Environment.TickCount + seriesIndex * 1543);
    }

    /// <summary>
    /// Works for any IConvertible value. A value that cannot convert makes Convert.ChangeType
    /// throw, and the error surfaces when the lazy series is read.
    /// </summary>
    private static double ToDouble(object value)
    {
        return (double)Convert.ChangeType(value, typeof(double));
    }
}

public static class RandomExtensions
{
    [ThreadStatic]
    private static bool _hasSpare;

    [ThreadStatic]
    private static double _spare;

    public static double NextGaussian(this Random random)
    {
        return random.NextGaussian(0d, 1d);
    }

    /// <summary>
    /// Box–Muller transform: two uniform samples give two independent standard normals. One is
    /// returned scaled by stdDev and shifted by mean. The other is kept unscaled as a spare and
    /// scaled on the next call with that call's mean and stdDev. The spare lives in thread-static
    /// fields, so all Random instances on one thread share it.
    /// </summary>
    public static double NextGaussian(this Random random, double mean, double stdDev)
    {
        if (_hasSpare)
        {
            _hasSpare = false;
            return _spare * stdDev + mean;
        }

        _hasSpare = true;

        double u1 = random.NextDouble();
        double u2 = random.NextDouble();
        double factor = stdDev * Math.Sqrt(-2.0 * Math.Log(u1));
        _spare = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        return factor * Math.Sin(2.0 * Math.PI * u2) + mean;
    }
}
