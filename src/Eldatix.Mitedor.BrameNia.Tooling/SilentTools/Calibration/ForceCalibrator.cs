/*
 * Calibrates force on two axes. The caller adds force steps separately for X and Y, and
 * CalculateResultsAsync fits one line per channel for each axis; when both axes pass, the channel
 * 0 and channel 1 slopes of each axis form a 2x2 matrix whose inverse yields the X and Y factor
 * rows. When only one axis has been measured, its steps are written to a timestamped JSON file in
 * an optional temp folder, so a later session can reload them with TryGetSavedAxis and then
 * measure the other axis. A failing axis has its in-memory steps cleared so it must be measured
 * again. TrySaveAsync writes both rows into the module blob with backup, updates the optional load
 * processing, and deletes this tool's temp files.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Electronics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration
{
    public class ForceCalibrator : Calibrator
    {
        /// <summary>
        /// Null or whitespace turns off storing and deleting temp files; reloading then fails
        /// inside the caught directory enumeration and returns false.
        /// </summary>
        private readonly string tmpFolderPath;
        private readonly string toolId;
        /// <summary>
        /// The format uses hyphens in place of date and time separators and contains no underscore,
        /// so the timestamp is valid in a file name and survives the '_' split in
        /// TryGetStoredMeasurements.
        /// </summary>
        private readonly string dateFormat;
        private readonly LoadProcessing loadProcessing;

        public ForceCalibrator(ISensorModuleType strainSource, int sampleCount = 128,
            double stepTolerance = 10.0,
            double minimumRsquared = 0.999, string toolId = "ABC123",
            string path = null, LoadProcessing loadProcessing = null) : base(strainSource, sampleCount, stepTolerance, minimumRsquared)
        {
            this.loadProcessing = loadProcessing;
            // Both lists are created once and are only appended to or cleared afterwards.
            MeasurementStepsX = new List<MeasurementStep>();
            MeasurementStepsY = new List<MeasurementStep>();
            tmpFolderPath = path;
            this.toolId = toolId;
            dateFormat =
                "dd-MM-yyyyTHH-mm-ss";
        }

        protected List<MeasurementStep> MeasurementStepsX { get; }

        protected List<MeasurementStep> MeasurementStepsY { get; }

        /// <summary>
        /// Row 0 holds the X factors and row 1 the Y factors, each with three entries, the last of
        /// which is zero.
        /// </summary>
        private double[][] ForceCalibrationFactors { get; set; }

        /// <summary>
        /// Add a force measurement step for the X axis.
        /// </summary>
        /// <param name="inputForce">The force used to perform the measurement.</param>
        /// <returns></returns>
        public async Task AddMeasureStepXAsync(double inputForce)
        {
            // Passes the X list, which keeps X steps apart from Y steps.
            await AddMeasureStepAsync(inputForce, MeasurementStepsX);
        }

        /// <summary>
        /// Add a force measurement step for the Y axis.
        /// </summary>
        /// <param name="inputForce">The force used to perform the measurement.</param>
        /// <returns></returns>
        public async Task AddMeasureStepYAsync(double inputForce)
        {
            await AddMeasureStepAsync(inputForce, MeasurementStepsY);
        }

        /// <summary>
        /// Creates a calculated linear regression based on the reference step and all the measurement steps.
        /// </summary>
        /// <param name="minimumRSquared">The minimum allowed correlation squared allowed for the calibration to be consider approved.</param>
        /// <param name="referenceStep">The reference step consisting of the sample averages and the sample standard deviations.</param>
        /// <param name="measurementSteps">The measurement steps consisting of the sample averages and the sample standard deviations.</param>
        /// <param name="calibrationResult">The resulting approval of the calibration and information regarding what parameters failed the calibration.</param>
        /// <returns></returns>
        public static List<SimpleLinearRegression> CalculateMeasurementResult(double minimumRSquared, CalibrationStepResult referenceStep,
            List<MeasurementStep> measurementSteps, CalibrationApproval calibrationResult = null)
        {
            // An empty axis returns null; CalculateResultsAsync uses its own emptiness checks to
            // tell this apart from a failed fit.
            if (measurementSteps.Count == 0)
            {
                return null;
            }

            var measurementRegressionCoefficients = new List<SimpleLinearRegression>();
            int numberOfChannels = referenceStep.Averages.Count;
            var inputForces = measurementSteps.Select(step => step.InputVariable).ToList();
            var channelAverageMeasurements = new List<List<double>>();
            var channelStandardDeviationMeasurements = new List<List<double>>();
            
            // Fills the two outer lists with one list per channel, each in step order.
            Calibrator.TransformMeasurementStepData(numberOfChannels, measurementSteps, channelAverageMeasurements, channelStandardDeviationMeasurements);
            int dominantChannelIndex = Calibrator.GetDominantChannelIndex(channelAverageMeasurements);

            var sizeRejectedSteps = new List<int>();
            
            try 
            {
                for (int channel = 0; channel < numberOfChannels; channel++)
                {
                    // Any exception while fitting or checking a channel ends the whole axis with
                    // null, so the list positions always match channel numbers.
                    measurementRegressionCoefficients.Add(SimpleLinearRegression.Create(inputForces, channelAverageMeasurements[channel]));
                    double rResult = Math.Pow(measurementRegressionCoefficients[channel].Correlation, 2);
                    bool isRApproved = rResult > minimumRSquared;

                    bool isStdApproved = IsStandardDeviationApproved(referenceStep.StandardDeviations, channelStandardDeviationMeasurements,
                        out IReadOnlyList<int> stdRejectedSteps);

                    if (channel == dominantChannelIndex && calibrationResult != null)
                    {
                        // Step sizes are not checked for force, so the flag is forced true and
                        // cannot block approval.
                        calibrationResult.IsStepSizeApproved = true;
                        calibrationResult.StandardDeviationRejectedSteps = stdRejectedSteps;
                        calibrationResult.IsRegressionResultApproved = isRApproved;
                        calibrationResult.IsStandardDeviationApproved = isStdApproved;
                        calibrationResult.RegressionResult = rResult;

                        // On a failed r², the step farthest from the fitted line is reported.
                        // Example: slope 2, intercept 1 and forces 0, 10, 20 give ideal values 1,
                        // 21, 41; measured values 1, 22, 41 leave residuals 0, 1, 0, so step 1 is
                        // rejected. On a tie, IndexOf picks the first.
                        if (!isRApproved)
                        {
                            List<double> residuals = new(); //differens mellan ideal regressionslinje och utfall
                            for (int step = 0; step < (inputForces.Count); step++)
                            {
                                double a = measurementRegressionCoefficients[channel].Slope;
                                double b = measurementRegressionCoefficients[channel].Intercept;
                                double idealResult = a * inputForces[step] + b;
                                residuals.Add(Math.Abs(channelAverageMeasurements[channel][step] - idealResult));
                            }

                            sizeRejectedSteps.Add(residuals.IndexOf(residuals.Max()));
                            calibrationResult.SizeRejectedSteps = sizeRejectedSteps;
                        }
                    }
                }
            }
            //In case there are exceptions in Math library
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "ForceCalibration ERROR: {0}", e.Message);
                }
                return null;
            }

            // A null approval object skips the check and returns the fits. Otherwise a rejection
            // recorded in the shared approval object turns the result into null.
            return calibrationResult?.IsCalibrationApproved == false ? null : measurementRegressionCoefficients;
        }

        /// <summary>
        /// Gets the stored measurements for the specified calibration.
        /// Useful for validation if the calibration has failed.
        /// </summary>
        /// <param name="axis">The requested force axis.</param>
        /// <returns>True if values are successfully gathered and available in the calibrator; false if measurements are not available for the requested axis.</returns>
        public bool TryGetSavedAxis(char axis)
        {
            // Loads the newest stored file for the axis and appends its steps to any steps already
            // in memory. Only 'X' and 'Y' add anything; every other character returns false.
            if (TryGetStoredMeasurements(axis, out List<MeasurementStep> measurementSteps))
            {
                if (axis == 'X')
                {
                    foreach (MeasurementStep step in measurementSteps)
                    {
                        MeasurementStepsX.Add(step);
                    }
                    return true;
                }

                if (axis == 'Y')
                {
                    foreach (MeasurementStep step in measurementSteps)
                    {
                        MeasurementStepsY.Add(step);
                    }
                    return true;
                }
            }
            return false;
        }

        private void RemoveTempFiles()
        {
            if (string.IsNullOrWhiteSpace(tmpFolderPath))
            {
                return;
            }

            try
            {
                // The pattern matches the files of both axes for this tool id. Enumeration or
                // delete failures are only logged.
                string[] files = Directory.EnumerateFiles(tmpFolderPath, $"*tempCalibration-{toolId}_*.json").ToArray();

                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "ForceCalibration delete tempFiles: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Calculated the calibrated values for the specified axes.
        /// The calculations is done for to later save the calibrated values to the SIP.
        /// </summary>
        /// <returns>If all the calibrated values are approved; otherwise, false.</returns>
        public bool CalculateResultsAsync()
        {
            bool hasMeasuredOnXAxis = MeasurementStepsX.Count != 0;
            bool hasMeasuredOnYAxis = MeasurementStepsY.Count != 0;

            if (!hasMeasuredOnXAxis && !hasMeasuredOnYAxis)
            {
                return false;
            }

            // Both axes share CalibrationResult, and the Y call runs second, so when Y has steps
            // its dominant-channel flags overwrite X's. An empty Y list returns before touching
            // the object.
            var calibrationStepX = CalculateMeasurementResult(MinimumCorrelationSquared, ReferenceStep, MeasurementStepsX, CalibrationResult);
            var calibrationStepY = CalculateMeasurementResult(MinimumCorrelationSquared, ReferenceStep, MeasurementStepsY, CalibrationResult);

            // Only the X steps are cleared; Y steps in memory are left as they are.
            if (hasMeasuredOnXAxis && calibrationStepX == null)
            {
                //Validation failed, need to measure xForce step again
                MeasurementStepsX.Clear();

                return false;
            }

            // An X-only run is stored to a file and reports success without computing factors, so
            // TrySaveAsync would still throw at this point.
            if (!hasMeasuredOnYAxis)
            {
                StoreMeasurements('X', MeasurementStepsX);

                return true;
            }

            // Only the Y steps are cleared; X steps stay in memory for the next attempt.
            if (hasMeasuredOnYAxis && calibrationStepY == null)
            {
                //Validation failed, need to measure yForce step agian
                MeasurementStepsY.Clear();

                return false;
            }

            if (!hasMeasuredOnXAxis)
            {
                //Only measure yForce step
                StoreMeasurements('Y', MeasurementStepsY);

                return true;
            }

            // Uses the slopes of channels 0 and 1 of each axis, which requires at least two
            // channels.
            double kF0r = calibrationStepX[0].Slope;
            double kF1r = calibrationStepX[1].Slope;
            double kF0t = calibrationStepY[0].Slope;
            double kF1t = calibrationStepY[1].Slope;

            ForceCalibrationFactors = CreateCalibrationFactors(kF0r, kF1r, kF0t, kF1t); 

            // Reflects the shared approval object, last written by the Y axis computation.
            return CalibrationResult.IsCalibrationApproved;
        }

        /// <summary>
        /// Writes the steps as JSON named tempCalibration-{toolId}_{axis}_{timestamp}.json. Write
        /// failures are logged and never thrown.
        /// </summary>
        private void StoreMeasurements(char axis, List<MeasurementStep> measurementSteps)
        {
            if (string.IsNullOrWhiteSpace(tmpFolderPath))
            {
                return;
            }

            // Local time; the file with the latest timestamp is the one reloaded later.
            DateTime currentDate = DateTime.Now;
            string filePostfix = $"tempCalibration-{toolId}_{axis}_{currentDate.ToString(dateFormat)}.json";
            string fullFilePath = Path.Combine(tmpFolderPath, filePostfix);

            string serializedSteps = JsonSerializer.Serialize(measurementSteps);

            try
            {
                File.WriteAllText(fullFilePath, serializedSteps);
            }
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "ForceCalibration ERROR could not save intermediate measurements: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Among the matching files, this picks the one whose third '_'-separated name part parses
        /// as the newest timestamp. A file whose name does not split that way fails to parse and is
        /// skipped; a missing index fails the enumeration block and returns false.
        /// </summary>
        private bool TryGetStoredMeasurements(char axis, out List<MeasurementStep> measurementSteps)
        {
            measurementSteps = new List<MeasurementStep>();

            try
            {
                string[] foundFiles =
                    Directory.EnumerateFiles(tmpFolderPath, $"*tempCalibration-{toolId}_{axis}*.json").ToArray();

                // The start value is earlier than any timestamp this code writes. A later file
                // replaces the current pick only when strictly newer, so ties keep the first file
                // enumerated.
                var previousDate = new DateTime(1970, 1, 1);
                string fullFilePath = null;

                foreach (string file in foundFiles)
                {
                    string filename = Path.GetFileName(file).Split('_')[2].Split('.')[0]; //remove path, remove .json

                    bool gotDate =
                        DateTime.TryParseExact(filename, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result);

                    if (!gotDate || !(result > previousDate))
                    {
                        continue;
                    }

                    previousDate = result;
                    fullFilePath = file;
                }

                if (fullFilePath == null)
                {
                    return false;
                }

                var deserializedMeasurementSteps = new List<MeasurementStepSerializable>();

                // Any read or JSON error returns false, leaving the out list empty.
                try
                {
                    string text = File.ReadAllText(fullFilePath);
                    deserializedMeasurementSteps = JsonSerializer.Deserialize<List<MeasurementStepSerializable>>(text);
                }
                catch
                {
                    //JSON exceptions that we do not care about
                    return false;
                }

                // A file holding a JSON null deserializes to null, and the resulting exception is
                // caught by the outer handler, which returns false.
                foreach (var deSerializedMeasurementStep in deserializedMeasurementSteps)
                {
                    var measureStep = new CalibrationStepResult(deSerializedMeasurementStep.Result.Averages, deSerializedMeasurementStep.Result.StandardDeviations);
                    measurementSteps.Add(new MeasurementStep { InputVariable = deSerializedMeasurementStep.InputVariable, Result = measureStep });
                }


                return true;
            }
            catch
            {
                //Directory.EnumerateFiles exception
                return false;
            }
        }

        /// <summary>
        /// Inverts the matrix [[kF0r, kF1r], [kF0t, kF1t]]; the X row is the inverse's first column
        /// and the Y row its second. Example: 2, 0, 0, 4 gives determinant 8, X row {0.5, 0} and Y
        /// row {0, 0.25}. A zero determinant yields infinite or NaN values.
        /// </summary>
        private double[][] CreateCalibrationFactors(double kF0r, double kF1r, double kF0t, double kF1t)
        {
            double res1 = kF0r * kF1t - kF1r * kF0t;

            double kXr0 = kF1t / res1;
            double kXr1 = -kF0t / res1;
            double kXr2 = -kF1r / res1;
            double kXr3 = kF0r / res1;

            double[][] factors = new double[2][];
            double[] axisFactorsX = { kXr0, kXr1, 0 };
            double[] axisFactorsY = { kXr2, kXr3, 0 };
            factors[0] = axisFactorsX;
            factors[1] = axisFactorsY;

            return factors;
        }

        private double[] CreateCalibrationFactors(double sensitivity, int channelIndex, int channelCount)
        {
            var calibrationFactors = new double[channelCount + 1];

            calibrationFactors[channelIndex] = sensitivity;

            return calibrationFactors;
        }

        /// <summary>
        /// Try saving the calibration values to the connected sensor module.
        /// 
        /// If this function returns false, the values have not been written to the connected sensor module.
        /// 
        /// (0) CalibrationForceXx (is default this direction)
        /// (1) CalibrationForceXy
        /// (0) CalibrationForceYx
        /// (1) CalibrationForceYy
        /// </summary>
        /// <returns>True if the blob is valid and calibration values was saved to the connected sensor module, otherwise false.</returns>
        public async Task<bool> TrySaveAsync(string baseFilePath = null, string encryptionKeyInput = null)
        {
            // Factors exist only after both axes have passed in CalculateResultsAsync.
            if (ForceCalibrationFactors == null)
            {
                throw new ArgumentNullException(nameof(ForceCalibrationFactors));
            }

            if (ForceCalibrationFactors.Length == 0)
            {
                throw new ArgumentException("Empty array", nameof(ForceCalibrationFactors));
            }

            CalibrationValuesHelperStrain.SetCalibrationForceX(sourceModule.BaseSensorModule, ForceCalibrationFactors[0]);
            CalibrationValuesHelperStrain.SetCalibrationForceY(sourceModule.BaseSensorModule, ForceCalibrationFactors[1]);

            // The path and key are passed through to the module's write-and-verify; 0 means
            // success.
            int result = await sourceModule.BaseSensorModule.WriteAndVerifyBlobWithBackupAsync(baseFilePath, encryptionKeyInput);

            if (result == 0)
            {
                // Load processing is updated and temp files are deleted only after a successful
                // write, so a later session cannot reload steps that are already saved.
                loadProcessing?.TrySetCalibrationValues(ForceCalibrationFactors[0], ForceCalibrationFactors[1]);
                RemoveTempFiles();
                return true;
            }

            return false;
        }

        #region Intermediate file format

        /// <summary>
        /// These property names match MeasurementStep and its result, so a file written from
        /// MeasurementStep objects reads back into these types.
        /// </summary>
        public class StepResultSerializable
        {
            public List<double> Averages { get; set; }
            public List<double> StandardDeviations { get; set; }
        }

        public class MeasurementStepSerializable
        {
            public double InputVariable { get; set; }
            public StepResultSerializable Result { get; set; }
        }

        #endregion
    }
}
