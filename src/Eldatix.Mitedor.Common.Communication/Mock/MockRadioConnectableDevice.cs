/*
 * Simulates a radio device whose signal strength in dBm starts at a random value and then drifts
 * on a timer. Each tick may also drop a Connected state to ConnectionLost. Signal strength drives
 * three things: the in-range flag, the chance of losing the connection, and how much connect and
 * command delays are stretched. The constructor starts the timer, and Dispose stops it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockRadioConnectableDevice : RadioConnectableDevice, IMockConnectableDevice
    {
        /// <summary>
        /// Owned by this device: StartSignalStrengthTimer replaces it, and StopSignalStrengthTimer
        /// and Dispose dispose it.
        /// </summary>
        private Timer _updateSignalStrengthTimer;

        public MockIdentifier Identifier => RadioIdentifier;
        public MockRadioIdentifier RadioIdentifier { get; }
        public override ConnectableDeviceInterfaceType DeviceInterfaceType { get; } = ConnectableDeviceInterfaceType.Mock;

        public MockRadioConnectableDevice(MockRadioIdentifier radioIdentifier)
        {
            RadioIdentifier = radioIdentifier;

            Id = Identifier.Id;
            Name = Identifier.Name;

            // The initial strength is set before the timer starts because every tick drifts
            // relative to the current strength.
            SetSignalStrength(CalculateSignalStrength());
            StartSignalStrengthTimer();

        }

        /// <summary>
        /// Runs on a timer thread each interval. Only a device that is Connected can move to
        /// ConnectionLost here.
        /// </summary>
        private void UpdateSignalStrengthTimerCallback(object state)
        {
            var newSignalStrength = CalculateSignalStrength(RadioIdentifier.DbmMaximumChange);
            SetSignalStrength(newSignalStrength);

            if (State == ConnectionState.Connected && CheckConnectionLost())
            {
                State = ConnectionState.ConnectionLost;
            }
        }

        /// <summary>
        /// Loss chance doubles per dBm below the threshold. With threshold -80 and strength -84,
        /// the difference is -2 and the chance is 0.25. At 6 dB or more below, the chance reaches
        /// 1. Strength at or above the threshold never loses.
        /// </summary>
        private bool CheckConnectionLost()
        {
            if (SignalStrength < RadioIdentifier.InRangeDbmThreshold)
            {
                var difference = RadioIdentifier.InRangeDbmThreshold - SignalStrength - 6;
                var lostProbability = System.Math.Pow(2, difference);
                return (new Random().NextDouble() < lostProbability);
            }

            return false;
        }

        /// <summary>
        /// Stopping first means repeated calls leave a single timer; the first tick comes one
        /// interval after the start.
        /// </summary>
        public void StartSignalStrengthTimer()
        {
            StopSignalStrengthTimer();
            _updateSignalStrengthTimer = new Timer(UpdateSignalStrengthTimerCallback, null, RadioIdentifier.UpdateSignalStrengthTimerInterval, RadioIdentifier.UpdateSignalStrengthTimerInterval);
        }
        public void StopSignalStrengthTimer()
        {
            _updateSignalStrengthTimer?.Dispose();
            _updateSignalStrengthTimer = null;
        }

        /// <summary>
        /// Only strength strictly above the threshold counts as in range; a value equal to the
        /// threshold is out of range.
        /// </summary>
        public void SetSignalStrength(double signalStrength)
        {
            SignalStrength = signalStrength;
            IsInRange = signalStrength > RadioIdentifier.InRangeDbmThreshold;
        }

        /// <summary>
        /// With maxChange, a whole-dBm step from -max to +max is added and the sum passed through
        /// SetBetween with MinimumDbm and MaximumDbm; max 3 from -70 gives -73 to -67. Without it,
        /// picks an integer from MinimumDbm up to but not including MaximumDbm.
        /// </summary>
        private double CalculateSignalStrength(int? maxChange = null)
        {
            var random = new Random();
            if (maxChange.HasValue)
            {
                var currentValue = SignalStrength;
                var newChange = System.Math.Round((random.NextDouble() * 2 * maxChange.Value) - maxChange.Value);
                return (currentValue + newChange).SetBetween(RadioIdentifier.MinimumDbm, RadioIdentifier.MaximumDbm);
            }
            else
            {
                return RadioIdentifier.MinimumDbm + random.Next(RadioIdentifier.MaximumDbm - RadioIdentifier.MinimumDbm);
            }
        }

        /// <summary>
        /// Works like the plain mock's connect, except a weak signal stretches the connect delay
        /// and a connect that finishes in time can still fail the loss check.
        /// </summary>
        protected override async Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
        {
            if (Identifier.MockDelay.TotalMilliseconds > 0)
            {
                try
                {
                    var delay = Task.Delay(MockTimeDelayBasedOnSignalStrength(Identifier.MockConnectDelay), cancellationToken);
                    var timeoutTask = Task.Delay(Identifier.MockTimeout, cancellationToken);

                    //Check to see if the delay finished or the timeout task
                    var finishedTask = await Task.WhenAny(delay, timeoutTask);
                    // WhenAny does not throw for a canceled winner, so this check turns
                    // cancellation into the Canceled result below.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (finishedTask == timeoutTask)
                    {
                        return ConnectionState.Timeout;
                    }

                    if (CheckConnectionLost())
                    {
                        return ConnectionState.Failed;
                    }
                }
                catch (OperationCanceledException)
                {
                    return ConnectionState.Canceled;
                }
            }

            return ConnectionState.Connected;
        }

        protected override Task DisconnectImplementationAsync()
        {
            return Task.CompletedTask;
        }

        protected override void UpdateImplementation(ConnectableDevice connectableDevice)
        {
        }

        /// <summary>
        /// Stops the timer so no further ticks are scheduled, then lets the base class finish
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            StopSignalStrengthTimer();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Multiplier is 1 + 2^(threshold - strength). Threshold -80 and strength -82 give 1 + 4 =
        /// 5, so a 2 s delay becomes 10 s. At the threshold the delay doubles, and strong signals
        /// approach the base delay.
        /// </summary>
        private TimeSpan MockTimeDelayBasedOnSignalStrength(TimeSpan baseTimeDelay)
        {
            //The lower the signal strength the longer it takes

            var additionalMultiplier = 1 + System.Math.Pow(2, RadioIdentifier.InRangeDbmThreshold - SignalStrength);
            var newBaseSeconds = baseTimeDelay.TotalSeconds * additionalMultiplier;

            return TimeSpan.FromSeconds(newBaseSeconds);
        }

        /// <summary>
        /// Same as the plain mock's command, but the wait before the timeout race is stretched by
        /// weak signal.
        /// </summary>
        public async Task<ReplyStatus> ExecuteCommandAsync()
        {
            var delay = Task.Delay(MockTimeDelayBasedOnSignalStrength(Identifier.MockDelay));
            var timeoutTask = Task.Delay(Identifier.MockTimeout);

            //Check to see if the delay finished or the timeout task
            if ((await Task.WhenAny(delay, timeoutTask)) == timeoutTask)
            {
                return ReplyStatus.Timeout;
            }

            var random = new Random();
            if (random.NextDouble() < Identifier.ErrorProbability)
            {
                return ReplyStatus.Error;
            }

            return ReplyStatus.Success;
        }

        /// <summary>
        /// Applies the same strictly-above-threshold rule as SetSignalStrength when the base class
        /// asks for a recompute.
        /// </summary>
        protected override void UpdateIsInRange()
        {
            IsInRange = SignalStrength > RadioIdentifier.InRangeDbmThreshold;
        }
    }
}
