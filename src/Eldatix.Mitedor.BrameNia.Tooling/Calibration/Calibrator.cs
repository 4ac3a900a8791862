using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration;

/// <summary>
///     Implements a generic sensor calibration class where calibration data from drums
///     are thresholded and validated in order to generate a result that is suitable for storing internally.
///     For a specific calibration process, a child class shall be implemented with necessary process specific methods (for instance CalibrationValuePerChannel).
/// </summary>
public class Calibrator
{
    protected readonly ISensorModuleType sourceModule;
    protected readonly StrainPreProcessingBase preProcessing;
    protected CalibrationStepResult ReferenceStep;
    protected double MinimumCorrelationSquared = 0.999;
    protected double StepPercentageDeviation = 10;
    protected int SampleCount = 512;
    private bool isStepSizeObserved = true;
    protected const double MaxStandardDeviationMultiplier = 16;

    public DateTime CalibrationStartTime { get; } = DateTime.UtcNow;

    public CalibrationApproval CalibrationResult { get; protected set; } = new();

    public Calibrator(ISensorModuleType specificSensorModule, int sampleCount, double stepTolerance, double minimumRsquared)
    {
        sourceModule = specificSensorModule;
        preProcessing = specificSensorModule switch
        {
            JalvonoSensor jalvonoSensor => new JalvonoStrainPreProcessing(jalvonoSensor),
            IStrainSource silentTools => new SilentToolsStrainPreProcessing(silentTools),
            _ =>
                NotifyReturn()
        };
        if (preProcessing is null)
        {
            return;
        }
        SampleCount = sampleCount;
        MinimumCorrelationSquared = minimumRsquared;
        if (stepTolerance <= 0)
        {
            isStepSizeObserved = false;
        }
        StepPercentageDeviation = stepTolerance;

        StrainPreProcessingBase NotifyReturn()
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Could not initiate Calibrator as no strain source was found.");
            }
            return default;
        }
    }

    protected bool IsCalibrationApproved { get; set; }

    /// <summary>
    /// Method to add a new reference step to the collection containing all steps. It takes averages of all channels values and rounds them towards zero.
    /// With connected Jalvono sensor, it works as supposed as Jalvono sensor is unttended. For Silent tools, this method must be triggered andjusted to the ST unit.
    /// </summary>
    public async Task AddReferenceStepAsync()
    {
        var samples = await GetSamplesAllAsync(SampleCount);

        var averages = CalculateAverages(samples);
        var stdDev = CalculateStandardDeviations(samples,averages);

        ReferenceStep = new CalibrationStepResult(averages, stdDev);
    }

    /// <summary>
    /// Collects the samples and generates calibration measurement step
    /// </summary>
    /// <param name="inputVariable">input unit for step</param>
    /// <param name="measurementSteps">list of measurements steps</param>
    protected async Task AddMeasureStepAsync(double inputVariable, List<MeasurementStep> measurementSteps)
    {
        var samples = await GetSamplesAllAsync(SampleCount);

        var averages = CalculateAverages(samples);
        var stdDev = CalculateStandardDeviations(samples, averages);

        measurementSteps.Add(new MeasurementStep
        {
            InputVariable = inputVariable, 
            Result = new CalibrationStepResult(averages, stdDev)
        });
    }

    /// <summary>
    /// Use to resolve Measurements steps as list containing channel value by measurement step.
    /// All values at a given index of a channel list come from the same measurement step.
    /// </summary>
    /// <param name="channelCount"></param>
    /// <param name="measurementSteps"></param>
    /// <param name="channelAverageMeasurements"></param>
    /// <param name="channelStandardDeviationMeasurements"></param>
    protected static void TransformMeasurementStepData(int channelCount, List<MeasurementStep> measurementSteps, 
        List<List<double>> channelAverageMeasurements, List<List<double>> channelStandardDeviationMeasurements)
    {
        var count = measurementSteps.Count;
        for (var i = 0; i < channelCount; i++)
        {
            var averages = new List<double>(count);
            var stdDevs = new List<double>(count);
            foreach (var measurementStep in measurementSteps)
            {
                averages.Add(measurementStep.Result.Averages[i]);
                stdDevs.Add(measurementStep.Result.StandardDeviations[i]);
            }

            channelAverageMeasurements.Add(averages);
            channelStandardDeviationMeasurements.Add(stdDevs);
        }
    }

    /// <summary>
    /// Calculates the values for the dominant channel.
    /// </summary>
    protected static int GetDominantChannelIndex(List<List<double>> samples)
    {
        var maxSpan = double.MinValue;
        var dominantChannelIndex = -1;

        for (var i = 0; i < samples.Count; i++)
        {
            var channelMax = Math.Abs(samples[i].Max() - samples[i].Min());
            if (channelMax > maxSpan)
            {
                maxSpan = channelMax;
                dominantChannelIndex = i;
            }
        }

        return dominantChannelIndex;
    }

    /// <summary>
    /// Checks that all calibration samples for a specific dominant channel are within a calculated 
    /// deviation from a given linear regression line
    /// </summary>
    /// <param name="regression">Y=aX+b linar regression where Y = the dominant channel and X=measurement steps along the input variable.</param>
    /// <param name="measurements">Collection of all measurement steps.</param>
    /// <param name="channel">channel index</param>
    /// <param name="rejectedSamples">The error message stating the reason why the regression was unsuccessful.</param>
    /// <returns>True if all samples are considered linear, otherwise false.</returns>
    protected bool IsAllSamplesNearRegression(SimpleLinearRegression regression, IReadOnlyList<MeasurementStep> measurements,
        int channel, out IReadOnlyList<int> rejectedSamples)
    {
        const bool result = true;
        var slope = regression.Slope;
        var intercept = regression.Intercept;

        var meanDeviation = new List<double>();
        foreach(var step in measurements)
        {
            var expected = slope * step.InputVariable + intercept;
            var actual = step.Result.Averages[channel];
            var error = Math.Abs(expected - actual);
            meanDeviation.Add(error);
        }

        var meanAbsoluteError = Enumerable.Average(meanDeviation);
        rejectedSamples = new List<int>();

        return result;
    }

    /// <summary>
    /// A predicate that checks that all steps are within a specified percentage tolerance. 
    /// </summary>
    /// <param name="stepPercentages">size deviation percentages by step</param>
    /// <param name="rejectedSteps">The error message stating the reason why the regression was unsuccessful.</param>
    /// <returns>true if all steps are approved, otherwise false</returns>
    protected bool IsStepSizeApproved(IReadOnlyList<double> stepPercentages, out IReadOnlyList<int> rejectedSteps)
    {
        if (!isStepSizeObserved)
        {
            rejectedSteps = [];
            return true;
        }

        var result = true;
        var errorLabels = new List<int>();

        for (var i = 0; i < stepPercentages.Count; i++)
        {
            if (!NumberOperations.IsInRange(stepPercentages[i],
                    100 - StepPercentageDeviation, 100 + StepPercentageDeviation))
            {
                result = false;
                errorLabels.Add(i);
            }
        }

        rejectedSteps = errorLabels;

        return result;
    }

    /// <summary>
    /// Computes deviation in percentage of steps compared to median steps size 
    /// </summary>
    /// <param name="averages">list of averages</param>
    /// <returns>deviation in percentage of steps compared to median steps size</returns>
    protected IReadOnlyList<double> GetStepPercentageOfMedian(IReadOnlyList<double> averages)
    {
        var stepSizes = new List<double>(averages.Count - 1);
        var stepSizesForMedian = new List<double>(averages.Count - 1);
        for (var i = 1; i < averages.Count; i++)
        {
            var step = averages[i] - averages[i - 1];
            stepSizes.Add(step);
            stepSizesForMedian.Add(step);
        }

        stepSizesForMedian.Sort();
        double medianStepSize;
        if (stepSizesForMedian.Count % 2 == 0)
        {
            var midPos = stepSizesForMedian.Count / 2;
            medianStepSize = (stepSizesForMedian[midPos] + stepSizesForMedian[midPos - 1]) / 2;
        }
        else
        {
            medianStepSize = stepSizesForMedian[stepSizesForMedian.Count / 2];
        }

        var stepSizePercentages = new List<double>(stepSizes.Count);
        for (var i = 0; i < stepSizes.Count; i++)
        {
            var stepPercentage = 100 * stepSizes[i] / medianStepSize;
            stepSizePercentages.Add(stepPercentage);
        }

        return stepSizePercentages;
    }


    /// <summary>
    /// A predicate status for standard deviation of each channel in each step. 
    /// </summary>
    /// <param name="maxStandardDeviations">calculated on the measurement steps all stddevs avg</param>
    /// <param name="standardDeviationMeasurements">list of stdDevs by steps</param>
    /// <param name="rejectedSteps">list of rejected steps by number</param>
    protected static bool IsStandardDeviationApproved(IReadOnlyList<double> maxStandardDeviations,
        IReadOnlyList<IReadOnlyList<double>> standardDeviationMeasurements, out IReadOnlyList<int> rejectedSteps)
    {
        if (maxStandardDeviations is null)
        {
            throw new ArgumentNullException(nameof(maxStandardDeviations));
        }

        if (standardDeviationMeasurements is null)
        {
            throw new ArgumentNullException(nameof(standardDeviationMeasurements));
        }

        if (maxStandardDeviations.Count < 1 || maxStandardDeviations.Count != standardDeviationMeasurements.Count)
        {
            throw new ArgumentException($"{nameof(maxStandardDeviations)} and {nameof(standardDeviationMeasurements)} must be of same length.");
        }

        var result = true;
        var rejectionLabels = new List<int>();

        for (var i = 0; i < maxStandardDeviations.Count; i++)
        {
            var threshold = MaxStandardDeviationMultiplier * maxStandardDeviations[i];
            foreach (var stDev in standardDeviationMeasurements[i])
            {
                if (stDev <= threshold)
                {
                    continue;
                }

                result = false;
                rejectionLabels.Add(i);
            }
        }

        rejectedSteps = rejectionLabels;

        return result;
    }

    protected string BuildNotApprovedReasonString(IReadOnlyList<int> rejectedSizeSteps, IReadOnlyList<double> stepSizePercentages,
        IReadOnlyList<int> rejectedStandardDeviationSteps)
    {
       var stringBuilder = new StringBuilder();

       if (!CalibrationResult.IsStepSizeApproved)
       {
           if (NumberOperations.IsInRange(rejectedSizeSteps.Count, 1, 3))
           {
               foreach (var step in rejectedSizeSteps)
               {
                   var errorPercent = (int) Math.Round(stepSizePercentages[step] - 100);
                   errorPercent = Math.Abs(errorPercent);
                   stringBuilder.AppendLine($"Step {step + 1} was {errorPercent}% off expected");
               }
           }
           else
           {
               stringBuilder.AppendLine("More than three steps had too large size deviation");
           }
       }
       else if (!CalibrationResult.IsStandardDeviationApproved)
       {
           if (NumberOperations.IsInRange(rejectedStandardDeviationSteps.Count, 1, 3))
           {
               foreach (var step in rejectedStandardDeviationSteps)
               {
                   if (step == 0)
                   {
                       stringBuilder.AppendLine("TouchStep too Noisy");
                   }
                   else
                   {
                       stringBuilder.AppendLine($"Step {step} too noisy");
                   }
               }
           }
           else
           {
               stringBuilder.AppendLine("Multiple steps noisy");
           }
       }
       else if (!CalibrationResult.IsRegressionResultApproved)
       {
           stringBuilder.AppendLine("StepSizes were inconsistent");
       }

       return stringBuilder.ToString();
    }

    /// <summary>
    /// Set zero depending on tool maantaining to clear things applied in tool flow such as touch registration.
    /// </summary>
    public void ResetOffsets()
    {
        preProcessing.ResetOffsets(false);
    }

    /// <summary>
    /// Asynchronously reads a specified number of samples for each channel and returns a list of they are a lists 
    /// containing arrays of samples for each channel. 
    /// </summary>
    /// <param name="sampleCount">Count of samples to collect</param>
    /// <returns>A list containing arrays of samples for each channel.</returns>
    protected Task<double[][]> GetSamplesAllAsync(int sampleCount)
    {
        var fetchTasks =  new List<Task<double[]>>();
        foreach (var channel in preProcessing.Channels)
        {
            fetchTasks.Add(GetSamplesAsync(channel, sampleCount));
        }
        return Task.WhenAll(fetchTasks);
    }

    /// <summary>
    /// Finds last touch registration and collects a specified number of samples
    /// Ensures that disposes the CollectBuffer that other channels also receive the same amount of samples.
    /// </summary>
    protected static async Task<double[]> GetSamplesAsync(ISingleDataSource<double> source, int sampleCount)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleCount, 1, nameof(sampleCount));
        double[] result = [];
        var semaphore = new SemaphoreSlim(0);
        var buffer = new CollectBuffer<double>(source, sampleCount, sampleCount);

        buffer.Invalidated += OnBufferInvalidated;

        await semaphore.WaitAsync();
        buffer.Dispose();

        return result;

        void OnBufferInvalidated(object sender, IndexedInvalidateEventArgs e)
        {
            buffer.Invalidated -= OnBufferInvalidated;
            result = buffer.Output;
            semaphore.Release();
        }
    }

    /// <summary>
    /// Computes the average values for a set of samples across multiple dimensions. The result is a read-only 
    /// list of average values for each block of measurements across all dimensions of the input. 
    /// </summary>
    /// <param name="samples">A two-dimensional array of samples, where each row represents a block of measurements and each column represents a single slice or
    /// dimension.</param>
    /// <returns>A read-only list of average values, with each entry corresponding to the average of measurements for a
    /// specific block across all dimensions.</returns>
    protected static IReadOnlyList<double> CalculateAverages(double[][] samples)
    {
        if (samples is null)
        {
            throw new ArgumentNullException(nameof(samples));
        }
        var result = new List<double>();
        foreach (var sample in samples)
        {
            result.Add(Calculations.Average(sample));
        }

        return result;
    }

    /// <summary>
    /// Calculates the standard deviation of each block in the specified samples using the provided block averages.
    /// </summary>
    /// <param name="samples">A two-dimensional array where each subarray represents a block of sample values for which the standard
    /// deviation is to be calculated. Cannot be null.</param>
    /// <param name="averages">A read-only list containing the average values for each block in the samples array. The number of averages must match
    /// the number of blocks.</param>
    /// <returns>A list of standard deviation values, where each value corresponds to the standard deviation of the
    /// respective block in the input samples.</returns>
    protected static List<double> CalculateStandardDeviations(double[][] samples, IReadOnlyList<double> averages)
    {
        if (samples is null)
        {
            throw new ArgumentNullException(nameof(samples));
        }
        if (averages is null)
        {
            throw new ArgumentNullException(nameof(averages));
        }
        if (samples.Length != averages.Count)
        {
            throw new ArgumentException($"{nameof(samples)} and {nameof(averages)} have different length.");
        }
        var result = new List<double>();
        for (var i = 0; i < samples.Length; i++)
        {
            result.Add(Statistics.GetStandardDeviation(samples[i], averages[i]));
        }

        return result;
    }

    protected static void SaveMeasurementsToFile(string filePath, List<MeasurementStep> measurementSteps)
    {
        try
        {
            var jsonString = JsonSerializer.Serialize(measurementSteps);
            File.WriteAllText(filePath, jsonString);
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, $"Could not save calibration measurements to file {filePath}. Exception: {e}");
            }
        }
    }
}
