/*
 * Records averaged strain readings at caller-supplied target deflections, fits one straight line
 * per channel against those deflections, and turns the fits into a factor array for the deflection
 * processing and the sensor module. AddMeasureStepAsync appends to DeflectionMeasurementSteps.
 * CalculateResultsAsync reads those steps together with the inherited ReferenceStep, rebuilds
 * CalibrationResult and IsCalibrationApproved, and fills CalibrationFactors only when approved.
 * TrySaveAsync writes CalibrationFactors into the module blob, so it must follow an approved
 * calculation or it throws. RestoreCalibrationValuesFromBlob goes the other way, pushing the
 * factors already stored in the module into the processing object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.BrameNia.Electronics;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;

/// <summary>
///     Create an object and call the calibration steps in the following order:
///     1) Create a new instance, inputting the <see cref="ISensorModuleType" />. A sample count and step tolerance can also be set but has default
///     values.
///     2) Call <see cref="DeflectionCalibrator.AddMeasureStepAsync" /> in increasing deflection steps, inbetween milling.
///     3) Call <see cref="CalculateResultsAsync" />
///     If it returns true, you may call <see cref="TrySaveAsync" />
/// </summary>
public class DeflectionCalibrator : Calibrator
{
    /// <summary>
    /// Optional consumer of the factors. When null, an approved calculation still succeeds but logs
    /// a warning, and RestoreCalibrationValuesFromBlob does nothing.
    /// </summary>
    private readonly DeflectionProcessing _deflectionProcessing;

    /// <summary>
    /// Initiates a new calibrator.
    /// </summary>
    /// <param name="strainSource">The type of tool being calibrated.</param>
    /// <param name="sampleCount">The number of samples to take per deflection increase.</param>
    /// <param name="stepTolerance">The maximum allowed percentage of deviation from typical deviation for a step.</param>
    /// <param name="minimumRsquared">The minimum correlation squared for valid calibration.</param>
    /// <param name="deflectionProcessing"></param>
    public DeflectionCalibrator(ISensorModuleType strainSource, int sampleCount = 128,
        double stepTolerance = 10.0, double minimumRsquared = 0.999,
        DeflectionProcessing deflectionProcessing = null) : base(strainSource, sampleCount, stepTolerance, minimumRsquared)
    {
        _deflectionProcessing = deflectionProcessing;
    }


    /// <summary>
    /// Stays null until an approved CalculateResultsAsync. Its length is the channel count plus
    /// one, and only the slot or slots the chosen branch writes are non-zero.
    /// </summary>
    private double[] CalibrationFactors { get; set; }

    /// <summary>
    /// Kept in the order added; a step's index here is the step number used in the rejected-step
    /// lists and in the debug report.
    /// </summary>
    private List<MeasurementStep> DeflectionMeasurementSteps { get; } = [];

    /// <summary>
    ///     Writes the measuments to a JSON file.
    /// </summary>
    /// <param name="baseFilePath">Requested filename.</param>
    public void SaveMeasurementsToFile(string baseFilePath)
    {
        // The ".json" suffix is appended here, so callers pass a path without an extension.
        SaveMeasurementsToFile(baseFilePath + ".json", DeflectionMeasurementSteps);
    }

    /// <summary>
    /// Calculates the approved calibrated and make the approved result usable for deflection measurements.
    /// </summary>
    /// <returns>If the result if approved.</returns>
    public bool CalculateResultsAsync()
    {
        // A fresh approval object on each call, so flags and rejected steps from an earlier run
        // never carry over.
        CalibrationResult = new CalibrationApproval();

        string notApprovedReason = string.Empty;

        // The reference step fixes the channel count; InitializeMeasurements indexes every
        // measurement step's averages and deviations up to this count.
        int numberOfChannels = ReferenceStep.Averages.Count;

        // The target deflections, in step order, serve as the x values of every channel's
        // regression.
        List<double> inputForces = DeflectionMeasurementSteps.Select(step => step.InputVariable).ToList();

        List<List<double>> channelAverageMeasurements = new(numberOfChannels);
        List<List<double>> channelStandardDeviationMeasurements = new(numberOfChannels);

        // Transposes the step-major data so that channelAverageMeasurements[c][s] is channel c's
        // average in step s.
        InitializeMeasurements(channelAverageMeasurements, channelStandardDeviationMeasurements);

        // Only this channel's checks decide approval; other channels are fitted but affect only
        // which factor branch runs.
        int dominantChannelIndex = GetDominantChannelIndex(channelAverageMeasurements);

        List<SimpleLinearRegression> regressions = [];
        SimpleLinearRegression dominantRegression = null;
        
        for(int i = 0; i < numberOfChannels; i++)
        {
            IReadOnlyList<double> stepPercentageOfMedian = GetStepPercentageOfMedian(channelAverageMeasurements[i]);
            bool isStepSizeApproved = IsStepSizeApproved(stepPercentageOfMedian, out IReadOnlyList<int> sizeRejectedSteps);

            bool isStandardDeviationApproved = IsStandardDeviationApproved(ReferenceStep.StandardDeviations,
                channelStandardDeviationMeasurements, out IReadOnlyList<int> standardDeviationRejectedSteps);
            
            double regressionResult;
            bool isRegressionResultApproved;
            try
            {
                // Deflection is x and the channel average is y, so the slope is signal per unit of
                // deflection.
                var regression = SimpleLinearRegression.Create(inputForces, channelAverageMeasurements[i]);
                regressions.Add(regression);

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Channel {0}, slope: {1}", i, regression.Slope);
                }
            }
            catch (ArgumentException)
            {
                // A length mismatch or a failure on the dominant channel aborts the whole
                // calculation; any other channel that cannot be fitted is skipped. Because of the
                // skip, positions in regressions follow the successfully fitted channels, not
                // channel numbers.
                if(inputForces.Count != channelAverageMeasurements[i].Count) throw;
                if(i == dominantChannelIndex) throw;

                continue;
            }
            
            // Example: a correlation of 0.9995 gives 0.99900025, which passes the default minimum
            // of 0.999 because the test is strictly greater.
            regressionResult = Math.Pow(regressions[^1].Correlation, 2);
            CalibrationResult.RegressionResult = regressionResult;
            
            isRegressionResultApproved = regressionResult > MinimumCorrelationSquared;

            // Step-size, deviation and regression results are stored only for the dominant
            // channel, so they are the ones the approval and the report use.
            if (i == dominantChannelIndex)
            {
                CalibrationResult.StandardDeviationRejectedSteps = standardDeviationRejectedSteps;
                CalibrationResult.SizeRejectedSteps = sizeRejectedSteps;
                CalibrationResult.StepPercentagesOfMedian = stepPercentageOfMedian;
                CalibrationResult.IsRegressionResultApproved = isRegressionResultApproved;
                CalibrationResult.IsStandardDeviationApproved = isStandardDeviationApproved;
                CalibrationResult.IsStepSizeApproved = isStepSizeApproved;
                dominantRegression = regressions[^1];
            }
        }
        // Copied from the approval object, which combines the flags set for the dominant channel.
        IsCalibrationApproved = CalibrationResult.IsCalibrationApproved;

        if (IsCalibrationApproved)
        {
            // With exactly one fitted channel the factor is the reciprocal of its slope; for
            // example, a slope of 0.002 per unit gives 500. The factor goes to the dominant
            // channel's slot.
            if (regressions.Count == 1)
            {
                double finalResult = 1 / regressions[0].Slope;
                CalibrationFactors = CreateCalibrationFactors(finalResult, dominantChannelIndex, numberOfChannels);

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Single channel {0}, factor: {1}", dominantChannelIndex, finalResult);
                }
            }
            else
            {
                // With two or more fitted channels, the slopes of the first two fitted channels
                // are combined with the module's stored force factors.
                CalibrationFactors = CreateMultiVariableCalibrationFactors(regressions[0].Slope, regressions[1].Slope, numberOfChannels);
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    foreach (var calibrationItem in regressions)
                    {
                        Log.Write(LogLevel.Debug, "Regression a, b, R: {0} {1} {2}", calibrationItem.Slope.ToString("e"), calibrationItem.Intercept.ToString("e"), calibrationItem.Correlation.ToString("F4"));
                    }
                }
            }
            
            
            // A null processing object makes this expression null, not true, so it takes the
            // warning branch just like a rejected set.
            if (_deflectionProcessing?.TrySetCalibrationValues(CalibrationFactors) == true)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Successfully set new CalibrationFactors for deflection processing.");
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "DeflectionCalibrator: Failed to set new CalibrationFactors.");
                }
            }
        }
        else
        {
            // The reason string is built only on rejection and is used only in the debug report
            // below.
            notApprovedReason = BuildNotApprovedReasonString(CalibrationResult.SizeRejectedSteps, CalibrationResult.StepPercentagesOfMedian,
                CalibrationResult.StandardDeviationRejectedSteps);
        }

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            StringBuilder debugText = new();

            debugText.AppendLine("Deflection calibration finished.");
            debugText.AppendLine("Result: " + (IsCalibrationApproved ? "success" : "failure"));

            if (IsCalibrationApproved)
            {
                for(int i = 0; i < CalibrationFactors.Length; i++)
                {
                    debugText.AppendLine($"CalibrationFactors[{i}]: {CalibrationFactors[i]:e5}");
                }
            }

            debugText.AppendLine("Step sizes approved: " + CalibrationResult.IsStepSizeApproved);

            debugText.AppendLine("Step sizes:");
            for (int step = 0; step < CalibrationResult.StepPercentagesOfMedian.Count; step++)
            {
                debugText.AppendLine(
                    $"Step {step + 1}: Size relative to median: {CalibrationResult.StepPercentagesOfMedian[step]} %. Approved: {!CalibrationResult.SizeRejectedSteps.Contains(step)}.");
            }

            debugText.AppendLine("Standard deviation multipliers:");
            // Every channel list has one entry per step, so channel 0's count is the step count.
            // Each line divides the dominant channel's deviation in that step by its reference
            // deviation; the 16 limit applies only to this report.
            for (int firstStep = 0; firstStep < channelStandardDeviationMeasurements[0].Count; firstStep++)
            {
                double stdMultiplier =
                    channelStandardDeviationMeasurements[dominantChannelIndex][firstStep] / ReferenceStep.StandardDeviations[dominantChannelIndex];
                bool stdApproved = stdMultiplier <= 16.0;
                debugText.AppendLine($"Step {firstStep}: Standard deviation multiplier: {stdMultiplier}. Approved: {stdApproved}.");
            }

            // Reaching this line means the dominant channel was fitted, since its failure rethrows
            // above, so dominantRegression is set.
            debugText.AppendLine($"r²: {Math.Round(Math.Pow(dominantRegression.Correlation, 2), 4)}. Approved: {CalibrationResult.IsRegressionResultApproved}.");

            if (!IsCalibrationApproved)
            {
                debugText.AppendLine("Displayed reason for rejecting the calibration:");
                debugText.AppendLine(notApprovedReason);
            }

            Log.Write(LogLevel.Debug, debugText.ToString());
        }

        return CalibrationResult.IsCalibrationApproved;
    }

    /// <summary>
    /// Add a measure step during calibration.
    /// </summary>
    /// <param name="targetDeflection">The target deflection for the step.</param>
    /// <returns>A task that returns once completed.</returns>
    public async Task AddMeasureStepAsync(double targetDeflection)
    {
        // Takes SampleCount samples from every channel. The stored input variable is the caller's
        // target deflection, not a measured value.
        var measurementSamples = await GetSamplesAllAsync(SampleCount);

        var averages = CalculateAverages(measurementSamples);
        List<double> standardDiviations = CalculateStandardDeviations(measurementSamples, averages);

        DeflectionMeasurementSteps.Add(new MeasurementStep { InputVariable = targetDeflection, Result = new CalibrationStepResult(averages, standardDiviations) });
    }

    /// <summary>
    /// Fills both output lists with one list per channel, each holding that channel's value from
    /// every step in step order.
    /// </summary>
    private void InitializeMeasurements(List<List<double>> channelAverageMeasurements, List<List<double>> channelStandardDeviationMeasurements)
    {
        int numberOfChannels = ReferenceStep.Averages.Count;
        int numberOfSteps = DeflectionMeasurementSteps.Count;

        for (int channel = 0; channel < numberOfChannels; channel++)
        {
            List<double> averages = new(numberOfSteps);
            List<double> standardDeviations = new(numberOfSteps);

            foreach (MeasurementStep step in DeflectionMeasurementSteps)
            {
                averages.Add(step.Result.Averages[channel]);
                standardDeviations.Add(step.Result.StandardDeviations[channel]);
            }
            
            channelAverageMeasurements.Add(averages);
            channelStandardDeviationMeasurements.Add(standardDeviations);
        }
    }
    
    private double[] CreateMultiVariableCalibrationFactors(double kDr0, double kDr1, int channelCount)
    {
        CalibrationValuesHelperStrain.GetCalibrationDeflectionX(sourceModule.BaseSensorModule);
        double[] calibrationForceX = CalibrationValuesHelperStrain.GetCalibrationForceX(sourceModule.BaseSensorModule);
        double[] calibrationForceY = CalibrationValuesHelperStrain.GetCalibrationForceY(sourceModule.BaseSensorModule);

        double kF0 = calibrationForceX[0];
        double kF1 = calibrationForceX[1];
        double kF0s = calibrationForceY[0];
        double kF1s = calibrationForceY[1];

        // Treats the first two entries of the stored force X and Y arrays as a 2x2 matrix. kXr0
        // and kXr1 form the first column of its inverse. A zero determinant gives infinite or NaN
        // values instead of an exception.
        double det = kF0 * kF1s - kF1 * kF0s;

        double kXr0 = kF1s / det;
        double kXr1 = -kF0s / det;
        
        // The normalizer is the ratio of the Euclidean lengths of the deflection slopes and the
        // inverse column. Example: slopes (3, 4) have length 5 and a column of (0.6, 0.8) has
        // length 1, so the normalizer is 5 and a force entry of 10 becomes 2.
        double normalizer = Math.Sqrt((Math.Pow(kDr0, 2) + Math.Pow(kDr1, 2)) / (Math.Pow(kXr0, 2) + Math.Pow(kXr1, 2)));

        double normalizedKX0 = kF0 / normalizer;
        double normalizedKX1 = kF1 / normalizer;
        
        // Only indices 0 and 1 are written; the remaining entries up to channelCount stay zero.
        double[] factors = new double[channelCount + 1];
        factors[0] = normalizedKX0;
        factors[1] = normalizedKX1;
        
        return factors;
    }
    
    /// <summary>
    /// Produces a zeroed array with a single non-zero slot; for example, sensitivity 500 at index 1
    /// with 3 channels gives {0, 500, 0, 0}.
    /// </summary>
    private static double[] CreateCalibrationFactors(double sensitivity, int channelIndex, int channelCount)
    {
        var calibrationFactors = new double[channelCount + 1];
        calibrationFactors[channelIndex] = sensitivity;
        return calibrationFactors;
    }

    /// <summary>
    /// Try saving the calibration values to the connected sensor module.
    ///
    /// If this function returns false, the values have not been written to the connected sensor module.
    /// </summary>
    /// <returns>True if tha caibration values was saved to the connected sensor module, otherwise false.</returns>
    public async Task<bool> TrySaveAsync(string baseFilePath = null, string encryptionKeyInput = null)
    {
        // Null here means no approved calculation has run on this instance.
        if (CalibrationFactors == null)
        {
            throw new InvalidOperationException(nameof(CalibrationFactors));
        }

        if (CalibrationFactors.Length == 0)
        {
            throw new InvalidOperationException("Empty array: CalibrationFactors");
        }

        // The factors are placed into the module's blob first, and SaveBlobAsync then persists it;
        // a result of 0 counts as success.
        CalibrationValuesHelperStrain.SetCalibrationDeflectionX(sourceModule.BaseSensorModule, CalibrationFactors);
        int saveResult = await sourceModule.BaseSensorModule.SaveBlobAsync();

        if (saveResult == 0)
        {
            return true;
        }

        if (Log.CheckLogLevel(LogLevel.Warning))
        {
            Log.Write(LogLevel.Warning, "DeflectionCalibrator: Could not save blob!");
        }

        return false;
    }

    public void RestoreCalibrationValuesFromBlob()
    {
        var calibrationFactors = CalibrationValuesHelperStrain.GetCalibrationDeflectionX(sourceModule.BaseSensorModule);

        if (_deflectionProcessing == null) return;

        // A rejected set of stored factors is raised as an exception rather than returned as
        // false.
        if (!_deflectionProcessing.TrySetCalibrationValues(calibrationFactors))
        {
            throw new Exception("Wrong calibration values from blob.");
        }
    }
}
