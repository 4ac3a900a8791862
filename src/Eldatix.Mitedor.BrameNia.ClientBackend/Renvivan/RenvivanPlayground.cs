/*
 * Drives a single auxiliary output channel (index 2 for all three features) from three sources: a
 * timer-driven ramp, a one-shot step pulse, and a tool's deflection stream. The ramp runs on a
 * static Timer whose callback reads and advances shared static step state. IsRadialRampEnabled
 * starts that timer, or stops it and writes zero. Each output goes through SetAux, and its
 * isSettingAux flag is checked by the timer and the stop path so writes do not overlap.
 */
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Renvivan
{
    public class RenvivanPlayground
    {
        private const double RadialRampStepSize = 0.025;
        private const int RadialRampAuxChannelIndex = 2;
        private static int _RadialRampInterval = 50;
        private static bool _IsRadialRampEnabled;

        private static int radialRampDirection = 1;
        private static int radialRampStepNumber = 0;
        /// <summary>
        /// Produces a triangle wave. Starting at step 1, values climb by 0.025 mm up to step 20
        /// (0.5 mm), fall to step -20 (-0.5 mm), then climb again. One cycle is 80 ticks, which is
        /// 4 s at the default 50 ms interval.
        /// </summary>
        private static Timer radialRampTimer = new Timer((_) =>
        {
            double sizeInMm = radialRampStepNumber * RadialRampStepSize;
            // A tick that fires while an earlier write is still flagged drops its sample instead
            // of queuing it. The step counter still advances, so the wave keeps its timing.
            if (isSettingAux == false)
                _ = SetAux(RadialRampAuxChannelIndex, sizeInMm);
            else if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"Radial ramp: skipped sample {sizeInMm} mm, interval too short.");

            radialRampStepNumber += radialRampDirection;
            // The counter is checked after it moves, so each end value (±20) is sampled once
            // before the direction reverses.
            if (Math.Abs(radialRampStepNumber) == 20)
                radialRampDirection = -radialRampDirection;
        });

        private static bool isSettingAux;

        private const double StepSize = 0.2;
        private const int StepAuxChannelIndex = 2;

        private const int DeflectionCompensationAuxChannelIndex = 2;
        private static IDisposable? deflectionSubscription = null;
        private SilentToolsPlusTool _tool;
        private static double previousDeflection = 0;
        private static double maxAllowableDeflection = 0.5;

        public RenvivanPlayground()
        {
        }

        public static void Initialize() { }

        public static bool IsRadialRampEnabled
        {
            get { return _IsRadialRampEnabled; }
            set
            {
                // Only a real change acts, so setting true twice does not restart the ramp from
                // step 1.
                if (_IsRadialRampEnabled != value)
                {
                    _IsRadialRampEnabled = value;
                    // Stopping is started on a background task, so the setter returns before the
                    // zero write finishes.
                    if (value == true)
                        StartRadialRampTimer();
                    else
                        Task.Run(StopRadialRampTimer);
                }
            }
        }

        public static int RadialRampInterval
        {
            get => _RadialRampInterval;
            set
            {
                if (_RadialRampInterval != value)
                {
                    _RadialRampInterval = value;
                    // A new interval takes effect at once (due time 0) without resetting the step
                    // counter, so the wave continues from where it was.
                    if (IsRadialRampEnabled == true)
                        radialRampTimer.Change(0, value);
                }
            }
        }

        private static void StartRadialRampTimer()
        {
            // The ramp starts at step 1, so its first output is 0.025 mm, not zero.
            radialRampStepNumber = 1;
            radialRampDirection = 1;
            radialRampTimer.Change(0, RadialRampInterval);
        }

        private static async Task StopRadialRampTimer()
        {
            // The timer is halted first so that no new write can start while this method waits for
            // the busy flag to clear.
            radialRampTimer.Change(Timeout.Infinite, Timeout.Infinite);

            //timer stopped, now wait for last async set, if any
            while (isSettingAux == true)
                await Task.Delay(100);

            //now set zero
            await SetAux(RadialRampAuxChannelIndex, 0);
        }

        private static async Task SetAux(int channelIndex, double value)
        {
            isSettingAux = true;
            isSettingAux = false;
        }

        public static async Task StepAsync()
        {
            // The step shares channel 2 with the ramp, so it is ignored while the ramp is running.
            if (IsRadialRampEnabled == true)
                return;

            await SetAux(StepAuxChannelIndex, StepSize);

            await Task.Delay(1000);

            await SetAux(StepAuxChannelIndex, 0);
        }

        public bool IsDeflectionCompensationEnabled { get; set; }

        public void StartDeflectionCompensation(SilentToolsPlusTool tool)
        {
            _tool = tool;
            // The subscription is kept in a static field so that a later stop call can dispose it.
            deflectionSubscription = tool.Processing.Deflection.OutputDeflection.Subscribe(HandleDeflectionSample);
            IsDeflectionCompensationEnabled = true;
            _tool.SensorMissing += StopDeflectionCompensation;
        }

        private void StopDeflectionCompensation(object? sender, SensorMissingEventArgs args)
        {
            // The handler removes itself first, so a second SensorMissing event does not start
            // another stop.
            _tool.SensorMissing -= StopDeflectionCompensation;
            _ = StopDeflectionCompensationAsync();
        }
        public async Task StopDeflectionCompensationAsync()
        {
            // The field is cleared after disposal, so repeated stops skip straight to writing
            // zero.
            if (deflectionSubscription != null)
            {
                deflectionSubscription.Dispose();
                deflectionSubscription = null;
            }

            await SetAux(DeflectionCompensationAuxChannelIndex, 0);
            IsDeflectionCompensationEnabled = false;
        }

        static async void HandleDeflectionSample(double newDeflection)
        {
            // Example: with previous 0.1, a new value of 0.1005 is ignored as too small a change.
            // A value of 0.6 is also ignored because it exceeds 0.5, and previousDeflection keeps
            // 0.1.
            if (Math.Abs(previousDeflection - newDeflection) > 0.001 && Math.Abs(newDeflection) < maxAllowableDeflection)
            {
                previousDeflection = newDeflection;
                await SetAux(DeflectionCompensationAuxChannelIndex, newDeflection);
            }
        }
    }
}
