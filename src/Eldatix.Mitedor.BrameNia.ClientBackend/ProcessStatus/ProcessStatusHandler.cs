/*
 * Turns streaming sensor readings and process-monitor triggers into one published process status.
 * A timer calls UpdateStatus every 100 ms after an initial 1.5 s delay. Each call classifies cut
 * state, load, vibration and temperature into ProcessStatusEnum entries and adds or clears them by
 * group in a ValuePrioritizer. It then publishes the returned entries' texts, the worst of their
 * warning states and their point-of-interest Guids. The four trigger subscriptions made by the
 * ProcessMonitor setter add timed MachineInterrupt entries between ticks, writing to the same
 * _statusMessages instance as the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus
{
    internal class ProcessStatusHandler : IDisposable
    {
        private readonly IStreamingData streamingData;

        /// <summary>
        /// Every status added here is keyed by its group, so a later RemoveValues on that group
        /// clears whichever level of it was added.
        /// </summary>
        private readonly ValuePrioritizer<ProcessStatusEntry> _statusMessages =
            new(ProcessStatusGroup.Ready, ProcessStatusCollection.Statuses[ProcessStatusEnum.Ready]);

        private readonly Timer updateStatusTimer;

        private IToolProcessMonitor _ProcessMonitor;
        /// <summary>
        /// Holds the CompositeDisposable for the current monitor's four subscriptions; it is
        /// replaced by the ProcessMonitor setter and disposed with the handler.
        /// </summary>
        private IDisposable processMonitorSubscription;

        public void AddStatus(ProcessStatusEnum statusEnum)
        {
            // Throws KeyNotFoundException if statusEnum has no entry in
            // ProcessStatusCollection.Statuses; the same holds for both other overloads.
            var entry = ProcessStatusCollection.Statuses[statusEnum];
            _statusMessages.AddValue(entry.Identifier, entry, (int) entry.Priority);
        }

        public void AddStatus(ProcessStatusEnum statusEnum, int timeOutMilliseconds)
        {
            var entry = ProcessStatusCollection.Statuses[statusEnum];
            _statusMessages.AddValue(entry.Identifier, entry, (int) entry.Priority,
                TimeSpan.FromMilliseconds(timeOutMilliseconds));
        }

        public void AddStatus(ProcessStatusEnum statusEnum, int timeOutMilliseconds, int minimumDisplayTimeMilliseconds)
        {
            var entry = ProcessStatusCollection.Statuses[statusEnum];
            // The trigger handlers call this with 3000 and 2000.
            _statusMessages.AddValue(entry.Identifier, entry, (int) entry.Priority,
                TimeSpan.FromMilliseconds(timeOutMilliseconds), TimeSpan.FromMilliseconds(minimumDisplayTimeMilliseconds));
        }

        /// <summary>
        /// force defaults to false; the cut-state switches and the trigger handlers pass true.
        /// </summary>
        public void RemoveStatusGroup(ProcessStatusGroup statusGroup, bool force = false) => _statusMessages.RemoveValues(statusGroup, force);

        /// <summary>
        /// Null-checked only in the constructor; UpdateStatus reads TemperatureMaximum from it
        /// whenever temperature data is available.
        /// </summary>
        internal CommonAppSettings CurrentCommonAppSettings { get; set; }
        /// <summary>
        /// May be null; UpdateStatus then skips the vibration checks entirely.
        /// </summary>
        internal AccelerometerAppSettings CurrentAccelerometerAppSettings { get; set; }

        public IToolProcessMonitor ProcessMonitor
        {
            get => _ProcessMonitor;
            // Assigns the field, disposes the previous monitor's subscriptions, then subscribes to
            // the new monitor, so at most one monitor feeds triggers at a time. A null value
            // throws NullReferenceException inside SubscribeProcessMonitor, after the old
            // subscriptions are already disposed.
            set
            {
                _ProcessMonitor = value;
                processMonitorSubscription?.Dispose();
                processMonitorSubscription = SubscribeProcessMonitor(value);
            }
        }

        public ProcessStatusHandler(IStreamingData streamingData, CommonAppSettings commonAppSettings,
            AccelerometerAppSettings accelerometerAppSettings, TimeSpan recordingPreBufferTime)
        {
            this.streamingData = streamingData ?? throw new ArgumentNullException(nameof(streamingData));
            CurrentCommonAppSettings = commonAppSettings ?? throw new ArgumentNullException(nameof(commonAppSettings));
            CurrentAccelerometerAppSettings = accelerometerAppSettings;
            // Callbacks run on thread-pool threads, first after 1500 ms and then every 100 ms,
            // each calling UpdateStatus whether or not the previous tick has finished.
            this.updateStatusTimer = new Timer(UpdateStatusTimerCallback, null, TimeSpan.FromMilliseconds(1500),
                TimeSpan.FromMilliseconds(100));
            // Publishes the Ready text once, so the status stream has a value before the first
            // tick.
            var data = new List<string> {ProcessStatusCollection.Statuses[ProcessStatusEnum.Ready].Text};
            streamingData.ProcessStatusTextInternal.AddData(data);
            // A time-windowed ReplaySubject: a new subscriber first receives the emissions from
            // the last recordingPreBufferTime, then live ones. With 10 s and 100 ms ticks, that is
            // about 100 tuples.
            RecordingSource = new ReplaySubject<(DateTime, IEnumerable<Guid>)>(recordingPreBufferTime);
        }

        private void UpdateStatusTimerCallback(object state) => UpdateStatus();

        public void UpdateStatus()
        {
            // These start at None on every tick and are raised only by the branches below.
            var loadWarnings = WarningState.None;
            var vibrationWarnings = WarningState.None;
            var temperatureWarnings = WarningState.None;

            // CutIn and CutOut are force-removed when switching, while Load and Vibration are
            // removed without force.
            if (streamingData.InCut.Output)
            {
                // We are in cut

                _statusMessages.RemoveValues(ProcessStatusGroup.CutOut, true);
                // The load thresholds are fixed. Above 1 gives LoadOverMax (Critical), and above
                // 0.8 up to and including 1 gives LoadHigh (Warning); anything else clears the
                // Load group. For example, 1.0 gives LoadHigh and 0.8 clears.
                AddStatus(ProcessStatusEnum.CutIn);

                // Load
                if (streamingData.Load.Output > 1d)
                {
                    AddStatus(ProcessStatusEnum.LoadOverMax);
                    loadWarnings = WarningState.Critical;
                }
                else if (streamingData.Load.Output > 0.8d)
                {
                    AddStatus(ProcessStatusEnum.LoadHigh);
                    loadWarnings = WarningState.Warning;
                }
                else _statusMessages.RemoveValues(ProcessStatusGroup.Load);

                // Vibrations
                if (CurrentAccelerometerAppSettings != null && CurrentAccelerometerAppSettings.TryGetCurrentProcessPreset(out var processPreset))
                {
                    // Checked from most to least severe, so at most one Vibration level is added
                    // per tick. The thresholds come from NumberOperations.Map on the current
                    // preset: the intense one from 0.2 between VibrationLevelAcceptable and
                    // VibrationLevelDisplayMaximum, the other two from 1.0 and 0.8 between
                    // VibrationLevelDisplayMinimum and VibrationLevelAcceptable. Without settings
                    // or a current preset, no vibration entry is added or cleared and
                    // vibrationWarnings stays None.
                    if (streamingData.Vibration.Output > NumberOperations.Map(0.2, 0, 1, processPreset.VibrationLevelAcceptable, processPreset.VibrationLevelDisplayMaximum))
                    {
                        AddStatus(ProcessStatusEnum.ChatterIntense);
                        vibrationWarnings = WarningState.Critical;
                    }
                    else if (streamingData.Vibration.Output > NumberOperations.Map(1.0, 0, 1, processPreset.VibrationLevelDisplayMinimum, processPreset.VibrationLevelAcceptable))
                    {
                        AddStatus(ProcessStatusEnum.Chatter);
                        vibrationWarnings = WarningState.Critical;
                    }
                    else if (streamingData.Vibration.Output > NumberOperations.Map(0.8, 0, 1, processPreset.VibrationLevelDisplayMinimum, processPreset.VibrationLevelAcceptable))
                    {
                        AddStatus(ProcessStatusEnum.ChatterSlight);
                        vibrationWarnings = WarningState.Warning;
                    }
                    else _statusMessages.RemoveValues(ProcessStatusGroup.Vibration);
                }
            }
            else
            {
                // Standard cut out, clear out old values
                _statusMessages.RemoveValues(ProcessStatusGroup.CutIn, true);
                // Leaving the cut clears Load and Vibration, including vibration entries left from
                // before the settings or preset became unavailable.
                _statusMessages.RemoveValues(ProcessStatusGroup.Load);
                _statusMessages.RemoveValues(ProcessStatusGroup.Vibration);
            }

            // Load and vibration warnings are published on every tick, including None out of cut.
            streamingData.LoadWarningInternal.AddData(loadWarnings);
            streamingData.VibrationWarningInternal.AddData(vibrationWarnings);

            // Temperature is checked both in and out of cut. With no data, its entries and its
            // warning stream are left untouched until data returns.
            if (streamingData.Temperature.IsDataAvailable)
            {
                // With TemperatureMaximum 60, a reading of 65 gives TemperatureOverMax, 55 gives
                // TemperatureHigh, 5 gives TemperatureLow, and 30 clears the Temperature group.
                // The low check comes last, so with a maximum below 20 a reading such as 8
                // (maximum 15) hits High before Low.
                if (streamingData.Temperature.Output > CurrentCommonAppSettings.TemperatureMaximum)
                {
                    AddStatus(ProcessStatusEnum.TemperatureOverMax);
                    temperatureWarnings = WarningState.Critical;
                }
                else if (streamingData.Temperature.Output > (CurrentCommonAppSettings.TemperatureMaximum - 10))
                {
                    AddStatus(ProcessStatusEnum.TemperatureHigh);
                    temperatureWarnings = WarningState.Warning;
                }
                else if (streamingData.Temperature.Output < 10)
                {
                    AddStatus(ProcessStatusEnum.TemperatureLow);
                    temperatureWarnings = WarningState.Critical;
                }
                else _statusMessages.RemoveValues(ProcessStatusGroup.Temperature);

                streamingData.TemperatureWarningInternal.AddData(temperatureWarnings);
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Status update without any temperature value");
            }

            _statusMessages.CheckOldValues();

            var statusMessages = new List<string>();
            var status = WarningState.None;

            // Materialised once, so the loop and the lazy Select passed to RecordingSource both
            // read the same snapshot.
            var statusEntries = _statusMessages.GetHighestPriorityValues().ToList();
            foreach (var statusEntry in statusEntries)
            {
                // For example, a LoadHigh (Warning) entry returned together with a ChatterIntense
                // (Critical) entry gives Critical.
                if (statusEntry.WarningState > status) status = statusEntry.WarningState;
                statusMessages.Add(statusEntry.Text);
            }

            // When nothing is returned, the Ready text and Ready Guid are published instead, so
            // both streams get a non-empty value on every tick.
            if (statusMessages.Count == 0)
            {
                statusMessages.Add(ProcessStatusCollection.Statuses[ProcessStatusEnum.Ready].Text);
                RecordingSource.OnNext((DateTime.UtcNow, new[] {ProcessStatusCollection.Statuses[ProcessStatusEnum.Ready].PointOfInterestGuid}));
            }
            else {
                RecordingSource.OnNext((DateTime.UtcNow, statusEntries.Select(s => s.PointOfInterestGuid)));
            }

            streamingData.ProcessStatusTextInternal.AddData(statusMessages);
            streamingData.ProcessStatusInternal.AddData(status);

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, "StatusChanged: {0}", string.Join(", ", statusMessages));
        }

        internal ReplaySubject<(DateTime Time, IEnumerable<Guid> SessionPointOfInterestGuids)> RecordingSource { get; }

        /// <summary>
        /// Bundled so one Dispose ends all four subscriptions; each trigger value goes to the
        /// matching Update*TriggerStatus method.
        /// </summary>
        private IDisposable SubscribeProcessMonitor(IToolProcessMonitor monitor)
            => new CompositeDisposable(
                monitor.IsLoadTriggered.Subscribe(UpdateLoadTriggerStatus),
                monitor.IsTemperatureTriggered.Subscribe(UpdateTemperatureTriggerStatus),
                monitor.IsVibrationTriggered.Subscribe(UpdateVibrationTriggerStatus),
                monitor.IsDeflectionTriggered.Subscribe(UpdateDeflectionTriggerStatus)
            );

        /// <summary>
        /// Reacts only to true; a false value adds and removes nothing, so the entry leaves only
        /// through its timeout or a later removal of the group. Clearing MachineInterrupt with
        /// force first means the latest trigger's entry is the one left in that group.
        /// </summary>
        private void UpdateLoadTriggerStatus(bool isTriggered)
        {
            if (isTriggered)
            {
                RemoveStatusGroup(ProcessStatusGroup.MachineInterrupt, true);
                AddStatus(ProcessStatusEnum.LoadOutsideOfLimits, 3000, 2000);
            }
        }

        /// <summary>
        /// Same pattern as UpdateLoadTriggerStatus, for TemperatureOutsideOfLimits.
        /// </summary>
        private void UpdateTemperatureTriggerStatus(bool isTriggered)
        {
            if (isTriggered)
            {
                RemoveStatusGroup(ProcessStatusGroup.MachineInterrupt, true);
                AddStatus(ProcessStatusEnum.TemperatureOutsideOfLimits, 3000, 2000);
            }
        }

        /// <summary>
        /// Same pattern as UpdateLoadTriggerStatus, for VibrationOutsideOfLimits.
        /// </summary>
        private void UpdateVibrationTriggerStatus(bool isTriggered)
        {
            if (isTriggered)
            {
                RemoveStatusGroup(ProcessStatusGroup.MachineInterrupt, true);
                AddStatus(ProcessStatusEnum.VibrationOutsideOfLimits, 3000, 2000);
            }
        }

        /// <summary>
        /// Same pattern as UpdateLoadTriggerStatus, for DeflectionOutsideOfLimits.
        /// </summary>
        private void UpdateDeflectionTriggerStatus(bool isTriggered)
        {
            if (isTriggered)
            {
                RemoveStatusGroup(ProcessStatusGroup.MachineInterrupt, true);
                AddStatus(ProcessStatusEnum.DeflectionOutsideOfLimits, 3000, 2000);
            }
        }

        public void Dispose()
        {
            // Stops the timer and ends the monitor subscriptions; a timer callback already running
            // may still finish after this returns.
            updateStatusTimer?.Dispose();
            processMonitorSubscription?.Dispose();
        }
    }
}
