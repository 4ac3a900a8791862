/*
 * Handles numbered machine action requests with static methods: toggling flags on a digital twin
 * module, starting and stopping deflection compensation, running a multi-step deflection
 * calibration, and running a force-triggered probe that sends a workpiece offset back to the
 * machine. Calibration progress lives in static fields, the calibrator and
 * _deflectionCalibrationStep. DeflectionCalibrationValidator checks incoming step values against
 * that counter and resets it on a mismatch, while DeflectionCalibrationAsync advances it. Probing
 * takes baseline load and deflection, waits until the load moves away from its baseline, tells the
 * machine to stop, then sends the change in deflection in microns. Comtest forwards requests only
 * while a ComTest instance exists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reactive.Linq;

using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Logging;

using Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;

using Nito.AsyncEx;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Renvivan
{
    public static class RenvivanActions
    {
        /// <summary>
        /// Compared as ProbeTargetForce / maxLoad against the tool's load stream, whose values are
        /// logged as a percentage. With the default maxLoad of 7000, the threshold is 30 / 7000 ≈
        /// 0.00429, which is about 0.43 % of the maximum load.
        /// </summary>
        private const double ProbeTargetForce = 30;
        private const double MinimumForceTouchTargetForce = 10;

        public const int OperationIDActionType = 536873056;
        public const int StartStopOperation = 536873057;
        public const int ToolEdgePosActionType = 536873058;
        public const int ToolOffsetUActionType = 536873059;
        public const int ToolOffsetWActionType = 536873060;
        public const int WPOffsetUActionType = 536873061;
        public const int WPOffsetWActionType = 536873062;
        public const int ProbingPositionActionType = 536873063;
        public const int ProbingDiameterActionType = 536873064;
        public const int InsertTypeActionType = 536873066;
        public const int MaterialTypeActionType = 536873067;
        public const int SendTwinDiameterActionType = 536873068;

        public const int SelectMetadataPreset = 536873071;
        public const int ComponentIDActionType = 536873072;
        public const int PartNoActionType = 536873073;
        public const int ComponentDiaActionType = 536873074;
        public const int ComponentLengthActionType = 536873075;
        public const int NewPartActionType = 536873076;
        public const int NewOperationActionType = 536873077;
        public const int RecieveParameterActionType = 536873078;
        public const int StartProbeV3ActionType = 536873079;
        public const int StartStopDeflectionCompensation = 536873080;
        public const int DeflectionCalibrationActionType = 536873081;
        public const int StartStopDigitalTwin = 536873082;
        public const int PerformanceTest = 536873083;
        public const int StartStopRecording = 536873084;
        public const int ComTestFromMachine = 715827882;

        /// <summary>
        /// This group holds the codes that this class sends to the machine through SendActionAsync,
        /// such as StopProbeMovementActionType and SetResultActionType, rather than codes it
        /// receives.
        /// </summary>
        private const int RadialMoveIncrementalLowFeedActionType = 1073743999;
        private const int RadialMoveIncrementalHighFeedActionType = 1073743997;
        public const int SetResultActionType = 1073743998;
        private const int StopProbeMovementActionType = 1073743996;
        private const int RequestParameterActionType = 1073743990;
        public const int ComTestToMachine = 1431655765;
        public const int ComTestUnexpectedValueToMachine = 1431655766;
        /// <summary>
        /// Sample buffers filled by Machine_DataReceived and DeflectionSource_Invalidated, with
        /// each timestamp stored relative to timeReference.
        /// </summary>
        private static List<double> deflectionValues;
        private static List<double> deflectionTimestamps;
        private static List<double> positionValues;
        private static List<double> positionTimestamps;
        /// <summary>
        /// Created by calibration step 0 and reused by every later step and by the final step, so
        /// it must outlive a single request.
        /// </summary>
        private static DeflectionCalibrator calibrator;
        /// <summary>
        /// Fourteen action codes grouped together; the list is public and mutable, so callers can
        /// change its contents.
        /// </summary>
        public static List<int> MiscellaneousActionsList = new List<int>() { ToolOffsetWActionType, ToolOffsetUActionType, WPOffsetUActionType, WPOffsetWActionType,
            ComponentDiaActionType, ComponentLengthActionType, InsertTypeActionType, MaterialTypeActionType, SendTwinDiameterActionType, PartNoActionType, NewPartActionType, NewOperationActionType, ProbingPositionActionType, ProbingDiameterActionType};
        public static ComTest ComTest { get; private set; } = null;
        public static bool IsEnabled { get; private set; }
        public static string LastLineParameters { get; private set; }
        /// <summary>
        /// Subtracted from both position and deflection timestamps so that the two series share one
        /// origin.
        /// </summary>
        private static long timeReference = 0;
        public static Tuple<double, double> workpieceOffset = new Tuple<double, double>(0, 0);
        private static AsyncManualResetEvent stopProbeActionResetEvent = new AsyncManualResetEvent();

        /// <summary>
        /// Setting true always creates a new ComTest and discards any previous instance with its
        /// state; setting false drops it, which turns Comtest into a no-op.
        /// </summary>
        public static bool IsComTestEnabled
        {
            get { return ComTest != null; }
            set
            {
                if (value)
                    ComTest = new ComTest();
                else
                    ComTest = null;
            }
        } 
        /// <summary>
        /// Because this method is async void, callers cannot await it and any exception from
        /// HandleActionAsync is not returned to them.
        /// </summary>
        public static async void Comtest(MachineRequest request, IMachineManagerCpc1 machineManager)
        {
            if (IsComTestEnabled)
            {
                await ComTest.HandleActionAsync(request, machineManager);
            }

        }
        /// <summary>
        /// Captures whether compensation was running before it is stopped, because stopping changes
        /// IsDeflectionCompensationEnabled. Without the captured value, the restart check would
        /// always see false.
        /// </summary>
        public static async void DeflectionCalibration(MachineRequest request, IMachineManagerCpc1 machineManager, Tooling.Tool tool, RenvivanPlayground renvivanPlayground = null)
        {
            if (!(tool is SilentToolsPlusTool silentTool))
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Deflection calibration action received, but tool is not a SilentToolsPlusTool.");
                }
                return;
            }

            // Stop deflection compensation if running before starting calibration
            bool? compensationEnabled = renvivanPlayground?.IsDeflectionCompensationEnabled;
            if ((renvivanPlayground?.IsDeflectionCompensationEnabled) == true)
            {
                await renvivanPlayground.StopDeflectionCompensationAsync();
            }

            // The calibration step runs while compensation is stopped, and it also disposes the
            // request deferral.
            await DeflectionCalibrationAsync(request, machineManager, tool);

            // Restart deflection compensation if it was running before calibration
            if (renvivanPlayground != null && compensationEnabled == true)
            {
                renvivanPlayground.StartDeflectionCompensation(silentTool);
            }
        }
        /// <summary>
        /// A positive ActionValue starts compensation, while zero or a negative value stops it. The
        /// stop call is not awaited, so the log line can be written before stopping finishes.
        /// </summary>
        public static void DeflectionCompensation(MachineRequest request, Tooling.Tool tool, RenvivanPlayground renvivanPlayground)
        {
            if (!(tool is SilentToolsPlusTool silentTool))
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "DeflectionCompensation action received, but tool is not a SilentToolsPlusTool.");
                }
                return;
            }

            if (request.ActionValue > 0)
            {
                renvivanPlayground.StartDeflectionCompensation(silentTool);
            }
            else
            {
                renvivanPlayground.StopDeflectionCompensationAsync();
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Start/stop deflection compensation action received: {0}", request.ActionValue);
            }
        }

        /// <summary>
        /// A positive ActionValue enables the twin; zero or a negative value disables it.
        /// </summary>
        public static void OnStartStopDigitalTwin(MachineRequest request, DigitalTwinModule digitalTwinModule)
        {
            if(request.ActionValue > 0)
            {
                digitalTwinModule.IsDigitalTwinEnabled = true;
            }
            else
            {
                digitalTwinModule.IsDigitalTwinEnabled = false;
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Start/stop digitaltwin action received: {0}", request.ActionValue);
            }
        }

        /// <summary>
        /// Same sign rule as OnStartStopDigitalTwin, applied to IsOperationEnabled.
        /// </summary>
        public static void OnStartStopOperation(MachineRequest request, DigitalTwinModule digitalTwinModule)
        {
            if (request.ActionValue > 0)
            {
                digitalTwinModule.IsOperationEnabled = true;
            }
            else
            {
                digitalTwinModule.IsOperationEnabled = false;
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Start/stop machine operation action received: {0}", request.ActionValue);
            }
        }

        /// <summary>
        /// Records the value at index 5 of ActualPositionsOrSpeeds. The timestamp is a
        /// DateTime.ToBinary value, which packs ticks and the DateTime kind into one long, so
        /// differences between these timestamps are not plain time units.
        /// </summary>
        private static void Machine_DataReceived(object sender, Machine.Cpc1.DataReceivedEventArgs e)
        {
            positionValues.Add(e.Data.ActualPositionsOrSpeeds[5].Value);
            positionTimestamps.Add((double)(e.Data.Timestamp.ToLocalTime().ToBinary() - timeReference));
        }
        private static void DeflectionSource_Invalidated(object sender, IndexedInvalidateEventArgs e)
        {
            // Because of the `as` cast, the sender must be an Indexer<double>. The indexer's
            // Output.Index serves as the timestamp.
            Indexer<double> indexer = sender as Indexer<double>;
            deflectionValues.Add(indexer.Output.Value);
            deflectionTimestamps.Add((double)(indexer.Output.Index - timeReference));
        }

        private static async Task<double> GetUPositionAsync(IMachineManagerCpc1 machineManager, int averageCount = 1)
        {
            // Uses the first axis named "U1"; First throws if there is none. The call waits for
            // the next averageCount position values and averages them. For example, averageCount
            // 10 awaits ten fresh samples.
            IObservable<double> averageUPosition =
                machineManager.Model.Axes.Where(a => a.Name.Equals("U1")).First().PositionSource.Take(averageCount).Average();
            return await averageUPosition.FirstAsync();
        }

        /// <summary>
        /// Runs in three phases: baseline, waiting for force, then measuring the result. If the
        /// tool is not a SilentToolsPlusTool, it returns without disposing the deferral.
        /// </summary>
        public static async void ProbeAsyncV3(IDisposable deferral, IMachineManagerCpc1 machineManager, Tooling.Tool tool)
        {
            // Compressing block
            if (tool is not SilentToolsPlusTool silentTool)
                return;
            var loadSource = silentTool.Processing.Load.OutputLoad;
            var deflectionSource = silentTool.Processing.Deflection.OutputDeflection;

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Probe - start.");
            }
            var commonAppSettings = silentTool.GetCommonAppSettings();
            // Falls back to 7000 when LoadMaximum is null; this value scales ProbeTargetForce into
            // load-stream units.
            float maxLoad = commonAppSettings.LoadMaximum ?? 7000;
            double averageLoad;
            double averageDeflection;
            double averageFinalDeflection;
            // Averages the next ten load samples to form the baseline used by the force threshold.
            averageLoad = await loadSource.Take(10).Average().FirstAsync();

            // Fetch average displacement before pressing against the workpiece:
            averageDeflection = await deflectionSource.Take(10).Average().FirstAsync();
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Probe - average load: {0:P1}.", averageLoad);
                Log.Write(LogLevel.Verbose, "Probe - average deflection: {0} mm.", averageDeflection);
            }

            // The deferral is released only after both baselines have been captured, so the
            // request stays open while they are measured.
            deferral.Dispose();

            // Pressing block - wait for enough pressure:
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Probe - waiting for target force ({0} N)", ProbeTargetForce);
            }
            AsyncManualResetEvent forceResetEvent = new AsyncManualResetEvent();
            IDisposable forceSourceSubscriptions = loadSource.Subscribe(
                (double f) =>
                {
                    // For example, with averageLoad 0.05 and maxLoad 7000, the event fires once f
                    // ≥ 0.054286 or f ≤ 0.045714. Calling Set repeatedly before the subscription
                    // is disposed has no further effect.
                    if (Math.Abs(f - averageLoad) >= ProbeTargetForce / maxLoad)
                    {
                        forceResetEvent.Set();
                    }
                }
                );
            await forceResetEvent.WaitAsync();
            forceSourceSubscriptions.Dispose();
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Probe - target force reached. Notifying machine...");
            }
            // Because throwIfFailed is true, a failed send throws inside this async void method
            // and skips the remaining phase.
            await machineManager.SendActionAsync(StopProbeMovementActionType, 0, ActionClass.Acknowledged, throwIfFailed: true);
            await Task.Delay(200); // Give a little time for the machine to stop before measuring the final deflection and calculating the X workpiece offset from the deflection

            // Pressed block - fetch average displacement and determine workpiece offset:
            averageFinalDeflection = await deflectionSource.Take(10).Average().FirstAsync();
            // Deflection is logged in mm, so multiplying by 1000 gives microns. For example, a
            // baseline of 0.012 and a final value of 0.0374 give 25.4, which rounds to 25.
            int offsetXMicrons = (int)Math.Round((averageFinalDeflection - averageDeflection) * 1000);
            await machineManager.SendActionAsync(SetResultActionType, offsetXMicrons, ActionClass.Acknowledged, throwIfFailed: true);
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Probe - finished.");
            }
        }

        /// <summary>
        /// Each call performs one step. Step 0 always starts the calibration and takes the
        /// reference, even if actionValue is negative. Otherwise a negative value finishes the
        /// calibration and resets the counter to 0, and any other value adds a measurement at the
        /// averaged U position. The deferral is disposed only if the step completes without
        /// throwing.
        /// </summary>
        static async Task DeflectionCalibrationAsync(MachineRequest request, IMachineManagerCpc1 machineManager, Tooling.Tool tool)
        {
            if (!(tool is SilentToolsPlusTool silentTool))
            {
                return;
            }

            int actionValue = request.ActionValue;


            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "DeflectionCalibrationAsync, actionValue: {0} - step {1}", actionValue, _deflectionCalibrationStep);
            }
            if (_deflectionCalibrationStep == 0)
            {
                // First step, create calibrator and add reference step
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Starting deflection calibration");
                }
                calibrator = silentTool.StartDeflectionCalibration(1024, 800, 0.993);
                // The null-conditional chain skips the offset reset if Processing, Load or
                // PreProcessing is null.
                silentTool.Processing?.Load?.PreProcessing?.ResetOffsets(false);
                await calibrator.AddReferenceStepAsync();
                _deflectionCalibrationStep++;
            }
            else if (actionValue < 0)
            {
                // Last step, calculate results and save to tool
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Deflection calibration done, calculating result");
                }
                // The returned bool decides whether results are saved, but the counter is reset in
                // either case.
                if (calibrator.CalculateResultsAsync())
                {
                    await calibrator.TrySaveAsync();
                }
                _deflectionCalibrationStep = 0;
            }
            else
            {
                // Saving and moving steps
                double uPosition = await GetUPositionAsync(machineManager, 10);
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Adding measurement step {0:F3}", uPosition);
                }
                await calibrator.AddMeasureStepAsync(uPosition);
                _deflectionCalibrationStep++;
            }
            request.Deferral.Dispose();
        }

        /// <summary>
        /// Shared between DeflectionCalibrationValidator and DeflectionCalibrationAsync. It counts
        /// the reference step plus each measurement step added so far.
        /// </summary>
        private static int _deflectionCalibrationStep = 0;

        /// <summary>
        /// A positive value must equal the current step count, and a negative value requires at
        /// least three completed steps, meaning the reference plus two measurements. For example,
        /// at step 2, value 2 passes, while value 3 or -1 resets the counter to 0 and returns
        /// false. Zero always passes.
        /// </summary>
        public static bool DeflectionCalibrationValidator(int value)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "DeflectionCalibrationValidator, value: {0}", value);
            }

            if (value > 0 && value != _deflectionCalibrationStep)
            {
                _deflectionCalibrationStep = default;
                return false;
            }
            else if (value < 0 && _deflectionCalibrationStep < 3)
            {
                _deflectionCalibrationStep = default;
                return false;
            }
            return true;
        }
    }
}
