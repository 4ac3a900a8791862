/*
 * Reads two recorded sensor series, an X series and a Y series, from a BrameNia data model. It
 * replays them sample by sample through a reactive processing pipeline and collects the detected
 * impulses into a ToolStatusMeasurement. The first second of each series sets a baseline offset
 * and a noise-based trigger threshold. Offset-corrected samples fill trigger buffers, and each
 * buffered window is reduced to a signed peak. The peak vector's length and angle decide whether
 * the windows are normalized and added. Every pipeline stage goes into one list, which is reversed
 * and disposed as a single CompositeDisposable after the replay.
 */
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.Common.Processing.Logic;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System.Linq;
using System.Reactive.Disposables;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck
{
    /// <summary>
    /// Utility class containing methods for calculating tool load amplitudes.
    /// </summary>
    public static class ToolCheckDataModelOperations
    {
        public static TimeSpan PreHitSampleTime => ToolCheckSettings.PreHitSampleTime;

        public static TimeSpan PostHitSampleTime => ToolCheckSettings.PostHitSampleTime;

        /// <summary>
        /// Sets the trigger buffer length. For example, 0.1 s before and 0.4 s after the hit at
        /// 1000 Hz give 500 buffered samples, 400 of them after the trigger.
        /// </summary>
        public static TimeSpan TotalSampleTime => PreHitSampleTime + PostHitSampleTime;

        public static double TriggerLevel => ToolCheckSettings.TriggerLevel;

        public static double MinimumAmplitude => ToolCheckSettings.MinimumAmplitude;

        public static double MaximumAmplitude => ToolCheckSettings.MaximumAmplitude;

        public static double AngleSpan => ToolCheckSettings.AngleSpan;

        public static double AngleCenter => ToolCheckSettings.AngleCenter;

        public static async Task<ToolStatusMeasurement?> GetToolCheckAsync(this BrameNiaDataModel dataModel)
        {
            // The GUID selects the X series by its data type id. If the model lacks that series,
            // the method returns null before loading any data.
            var xDataDescription = dataModel.DataDescriptions.FirstOrDefault(dd => dd.DataTypeId == Guid.Parse("609fcd1d-e694-420f-9c06-62b9af53533b"));
            if (xDataDescription is null)
            {
                return null;
            }

            // Item2 holds timestamp/value pairs, split here into parallel arrays that the replay
            // loop later indexes together.
            var kps = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(xDataDescription);
            var xTimeArray = kps.Item2.Select(kp => kp.Key).ToArray();
            var xDataArray = kps.Item2.Select(kp => kp.Value).ToArray();

            var yDataDescription = dataModel.DataDescriptions.FirstOrDefault(dd => dd.DataTypeId == Guid.Parse("13046951-2b8f-4b37-b8be-398896878065"));
            if (yDataDescription is null)
            {
                return null;
            }

            kps = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(yDataDescription);
            var yTimeArray = kps.Item2.Select(kp => kp.Key).ToArray();
            var yDataArray = kps.Item2.Select(kp => kp.Value).ToArray();

            // A missing or non-positive sample period would make the frequency infinite or
            // negative. Only the X series' period is checked, and its rate is used for both
            // series.
            if (xDataDescription.SamplePeriod.GetValueOrDefault() <= TimeSpan.Zero)
            {
                return null;
            }
            // For example, a 1 ms period gives a frequency of 1000.
            double frequency = 1 / xDataDescription.SamplePeriod.GetValueOrDefault().TotalSeconds;
            var toolStatus = new ToolStatusMeasurement(frequency);

            var disposables = new List<IDisposable>();

            var sourceX = new DataSource<double>();
            disposables.Add(sourceX);
            var sourceY = new DataSource<double>();
            disposables.Add(sourceY);

            // Takes the first (int)frequency samples, about one second, as the baseline. A series
            // shorter than that simply yields fewer samples.
            var dcEndValues = new List<IEnumerable<double>>() { xDataArray.Take((int)frequency), yDataArray.Take((int)frequency) };
            double[] averages = dcEndValues.Select(buffer => buffer.AverageFallback()).ToArray();
            double[] standardDeviations = dcEndValues.Select(buffer => buffer.GetStandardDeviation(buffer.Count())).ToArray();

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "DC levels from file: X: {0}, Y: {1}", averages[0], averages[1]);
            }
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Standard deviations from file: X: {0}, Y: {1}", standardDeviations[0], standardDeviations[1]);
            }

            // The threshold is eight times the combined noise magnitude of both axes. For example,
            // deviations of 0.3 and 0.4 give sqrt(0.09 + 0.16) = 0.5, so the threshold is 4.0.
            var tempTriggerLevel = 8 * Math.Sqrt(Math.Pow(standardDeviations[0], 2) + Math.Pow(standardDeviations[1], 2));

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Calculated trigger level from file: {0}", tempTriggerLevel);
            }

            // Subtracting each baseline average centers both axes, so later magnitudes measure
            // deviation from the quiet level.
            var subXSource = new SubtractConstant(sourceX, averages[0]);
            disposables.Add(subXSource);
            var subYSource = new SubtractConstant(sourceY, averages[1]);
            disposables.Add(subYSource);

            // Both sizes come from seconds × frequency, truncated to whole samples.
            var bufferX = new TriggerBuffer<double>(subXSource, (int)(TotalSampleTime.TotalSeconds * frequency), (int)(PostHitSampleTime.TotalSeconds * frequency));
            disposables.Add(bufferX);
            var bufferY = new TriggerBuffer<double>(subYSource, (int)(TotalSampleTime.TotalSeconds * frequency), (int)(PostHitSampleTime.TotalSeconds * frequency));
            disposables.Add(bufferY);

            // Each buffered window is reduced to one signed peak value by FindMinMax.
            var mxSourceT = new SingleProcessingUnit<double[], double>(bufferX, FindMinMax);
            disposables.Add(mxSourceT);
            var mySourceT = new SingleProcessingUnit<double[], double>(bufferY, FindMinMax);
            disposables.Add(mySourceT);

            var vectorLengthSource = new Vector2Length(mxSourceT, mySourceT, true);
            disposables.Add(vectorLengthSource);

            var angleSource = new Angle(mxSourceT, mySourceT, true);
            disposables.Add(angleSource);

            // This magnitude is computed per sample from the offset-corrected values. It drives
            // triggering, unlike the windowed peak magnitude used above.
            var vectorLengthSourceNormalization = new Vector2Length(subXSource, subYSource, true);
            disposables.Add(vectorLengthSourceNormalization);

            var snConstant = new Constant<double>(tempTriggerLevel);
            disposables.Add(snConstant);
            var snComparator = new Comparator(vectorLengthSourceNormalization, snConstant, 0, false);
            disposables.Add(snComparator);
            var snDistinct = new Distinct<bool>(snComparator);
            disposables.Add(snDistinct);
            disposables.Add(snDistinct.Subscribe(isOverThreshold =>
            {
                // Both buffers are triggered together, and only when neither is already triggered.
                // This keeps the X and Y windows aligned on the same sample.
                if (isOverThreshold && !bufferX.IsTriggered && !bufferY.IsTriggered)
                {
                    bufferX.Trigger();
                    bufferY.Trigger();
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Trigger with index: X: {0}, Y: {1}", bufferX.Index, bufferY.Index);
                    }
                }
            }));

            var minConstant = new Constant<double>(MinimumAmplitude);
            disposables.Add(minConstant);
            var maxConstant = new Constant<double>(MaximumAmplitude);
            disposables.Add(maxConstant);
            // Rejects impulses whose peak vector length falls outside the configured amplitude
            // range.
            var amplitudeComparator = new IsInRange(vectorLengthSource, minConstant, maxConstant, false);
            disposables.Add(amplitudeComparator);

            // The angle window is centered on AngleCenter. For example, a center of 90 and a span
            // of 60 accept angles from 60 to 120.
            var startConstant = new Constant<double>(AngleCenter - (AngleSpan / 2));
            disposables.Add(startConstant);
            var endConstant = new Constant<double>(AngleCenter + (AngleSpan / 2));
            disposables.Add(endConstant);
            var isInRange1 = new IsAngleInRange(angleSource, startConstant, endConstant, false);
            disposables.Add(isInRange1);
            // Windows are passed on only when both the amplitude check and the angle check hold.
            var combination = new And(amplitudeComparator, isInRange1, true);
            disposables.Add(combination);

            var resultGatedX = new Gate<double[]>(bufferX, combination, true, false);
            disposables.Add(resultGatedX);
            var resultGatedY = new Gate<double[]>(bufferY, combination, true, false);
            disposables.Add(resultGatedY);

            // The last argument, Size minus PostTriggerSampleCount, is the number of samples held
            // before the trigger point.
            var normalizedImpulseX = new NormalizeImpulse(resultGatedX, TriggerLevel, frequency, bufferX.Size - bufferX.PostTriggerSampleCount);
            disposables.Add(normalizedImpulseX);
            var normalizedImpulseY = new NormalizeImpulse(resultGatedY, TriggerLevel, frequency, bufferY.Size - bufferY.PostTriggerSampleCount);
            disposables.Add(normalizedImpulseY);

            var bundleOfNormalizedImpulseSources = new Bundle<double[]>(normalizedImpulseX, normalizedImpulseY);
            disposables.Add(bundleOfNormalizedImpulseSources);
            // Each bundled X/Y normalized pair is handed to toolStatus.AddImpulse.
            disposables.Add(bundleOfNormalizedImpulseSources.Subscribe(toolStatus.AddImpulse));

            var gateRefTrigBundle = new Bundle<double[]>(bufferX, bufferY);
            disposables.Add(gateRefTrigBundle);

            // After reversal, the most recently built stages appear first in the composite.
            disposables.Reverse();

            var cd = new CompositeDisposable(disposables);

            // X and Y are fed in lockstep up to the shorter series' length, with timestamps passed
            // as ticks.
            for (int i = 0; i < Math.Min(xDataArray.Length, yDataArray.Length); i++)
            {
                sourceX.AddData(xDataArray[i], xTimeArray[i].Ticks, true);
                sourceY.AddData(yDataArray[i], yTimeArray[i].Ticks, true);
            }
            // Tears down the whole pipeline once replay ends. The returned measurement keeps the
            // impulses gathered during replay.
            cd.Dispose();

            return toolStatus;
        }

        /// <summary>
        /// Returns the largest absolute value, signed by the first sample whose magnitude exceeds
        /// TriggerLevel. For example, [0.5, -3, 6] with a TriggerLevel of 2 gives first = -1 and a
        /// peak of 6, so the result is -6. If no sample exceeds the level, first stays 0 and the
        /// result is 0.
        /// </summary>
        private static double FindMinMax(double[] inputArray)
        {
            if (inputArray.Length == 0)
            {
                return 0;
            }
            double first = 0;
            for (int i = 0; i < inputArray.Length; i++)
            {
                if (0 == first && Math.Abs(inputArray[i]) > TriggerLevel)
                {
                    first = inputArray[i] / Math.Abs(inputArray[i]);
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Found first above threshold: {0}", first);
                    }
                    break;
                }
            }
            return first * inputArray.Select(Math.Abs).Max();
        }
    }
}
