/*
 * Connects a streaming cutting-tool device to the client backend and turns its processed data into
 * live status items, notifications and recording points of interest. InitializeImplementationAsync
 * links each processing block the tool has to a JalvonoStreamingData instance and builds the setup
 * data from the tool's stored app settings. When the state becomes Ready, OnStateChanged
 * subscribes to in-cut, temperature, battery and process-status streams, and it tears them down
 * when Ready is left. In-cut changes are debounced and buffered, and process statuses are delayed
 * by the pre-recording buffer length, so that a recording can be seeded with events from just
 * before it started. Preset and sensitivity edits are split into the tool's accelerometer, strain
 * and common settings and saved back to the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Blob.Jalvono;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System.Reactive.Linq;
using Eldatix.Mitedor.Common.Communication;
using System.Text;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono
{
    /// <summary>
    /// Most tool-facing members forward to ConnectedTool and return null, false, an empty
    /// collection or a completed task when no tool is connected.
    /// </summary>
    public class JalvonoRepresentation : ToolRepresentation<JalvonoTool, JalvonoToolInformation>, IToolLevelSource, ISetToolName, ISetPresets, ISetCutDetectionSensitivity, IProcessStatus, ILoadSource
    {
        /// <summary>
        /// Holds the target angle given to SaveTargetAngleAsync; IToolLevelSource.TargetAngle
        /// exposes this same source, so readers see each saved value.
        /// </summary>
        private readonly DataSource<double> _targetAngle = new DataSource<double>();
        public bool IsSettingForceYLimit { get; } = true;

        /// <summary>
        ///   The <see cref="IStreamingData"/> of this instance.
        /// </summary>
        public IStreamingData StreamingData { get; private set; }
        /// <summary>
        /// Each status description is created on first access and then reused, so every caller
        /// mutates the same instance that was added to a status item.
        /// </summary>
        private StatusDescription BatteryPercentageStatusDescription => _BatteryPercentageStatusDescription ??= new StatusDescription(SilentToolsKeyPhrase.Battery_Remaining_Full, SilentToolsKeyPhrase.Unknown, "battery_unknown");
        private StatusDescription _BatteryPercentageStatusDescription;
        private StatusDescription BatteryTimeRemainingEmptyStatusDescription => _BatteryTimeRemainingEmptyStatusDescription ??= new StatusDescription(SilentToolsKeyPhrase.Battery_Time_Remaining, SilentToolsKeyPhrase.Unknown, "access_time");
        private StatusDescription _BatteryTimeRemainingEmptyStatusDescription;
        private StatusDescription ExternalPowerConnectedStatusDescription => _ExternalPowerConnectedStatusDescription ??= new StatusDescription(SilentToolsKeyPhrase.External_Power, SilentToolsKeyPhrase.Connected, "power");
        private StatusDescription _ExternalPowerConnectedStatusDescription;
        private StatusDescription BatteryChargingStatusDescription => _BatteryChargingStatusDescription ??= new StatusDescription(SilentToolsKeyPhrase.Battery_Charging_Status, SilentToolsKeyPhrase.Battery_Charging, "battery_charging_full");
        private StatusDescription _BatteryChargingStatusDescription;
        /// <summary>
        /// The in-cut item is shown only while the tool reports in-cut; showsInCut tracks whether
        /// it is currently in activeStatuses.
        /// </summary>
        private StatusItem InCutStatusItem { get; } = new StatusItem("tool_sensored");
        private StatusItem PowerStatusItem { get; } = new StatusItem("battery_unknown");
        private StatusItem TemperatureStatusItem { get; } = new StatusItem("temperature_75");

        public ISetupData SetupData { get; private set; }

        /// <summary>
        /// Created in SubscribeData and cancelled when the state leaves Ready; cancelling ends
        /// every subscription made with its token. RecordingChangedAsync only starts recording
        /// subscriptions while it is non-null.
        /// </summary>
        private CancellationTokenSource SubscriptionTokenSource;
        /// <summary>
        /// Holds the subscriptions that live only for the duration of a recording; it is disposed
        /// and replaced on each recording start and disposed when recording stops or the tool
        /// disconnects.
        /// </summary>
        private IDisposable subscriptions;

        /// <summary>
        /// The same notification object is reused for both the high and the over-temperature case,
        /// so switching between them only changes its title and style and never adds a second
        /// entry.
        /// </summary>
        private StatusNotification _temperatureWarningNotification = new StatusNotification("temperature_100", SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH, "", "", "", false);
        /// <summary>
        /// Current temperature icon level, always 50, 75 or 100; it is kept between readings so
        /// that Temperature_OnNext can apply hysteresis.
        /// </summary>
        private int temperatureIcon = 75;

        /// <summary>
        /// Non-null only while an in-cut transition is waiting out the debounce time; the callback
        /// and RecordingChangedAsync rely on it returning to null.
        /// </summary>
        private Timer inCutAddPoiTimer;
        /// <summary>
        /// Keeps debounced in-cut transitions so a recording that starts later can add points of
        /// interest for transitions that happened shortly before it.
        /// </summary>
        private readonly ReplaySubject<(DateTime, bool)> inCutReplay;
        private static readonly TimeSpan inCutDebounceTime = TimeSpan.FromSeconds(2);
        private IDataModelRecorderService dataModelRecorderService;

        private bool showsInCut = false;


        /// <summary>
        /// The process status that was active one pre-recording buffer length ago. It starts as the
        /// Ready status and is used as the first status of each new recording.
        /// </summary>
        private (DateTime timestamp, IEnumerable<Guid> status) lastActiveProcessStatusFromBeforeBuffer = (DateTime.UtcNow, new Guid[] { Guid.Parse(StatusPointOfInterestGuids.Ready) });

        /// <summary>
        /// Ensures the critical-battery popup is raised once per drop into the critical range
        /// instead of on every battery reading.
        /// </summary>
        private bool isBatteryCriticalNotified = false;
        private INotification batteryCriticalNotification = null;

        /// <summary>
        /// A single low-battery notification object whose title and style switch between the low
        /// and critical cases.
        /// </summary>
        private StatusNotification _lowBatteryStatus = new StatusNotification("battery_alert", SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW, "", "", "", false);

        /// <summary>
        /// Exposed read-only through IsSystemUnavailable.
        /// </summary>
        private DataSource<bool> IsSystemUnavailableSource { get; } = new DataSource<bool>();


        /// <summary>
        /// The temperature description must be the first description added to
        /// TemperatureStatusItem, because Temperature_OnNext writes to Descriptions.ElementAt(0).
        /// </summary>
        public JalvonoRepresentation()
        {
            var temperatureExtraStatusDescription = new StatusDescription(string.Empty, string.Empty, string.Empty, 0.0, "F0")
            {
                IsExpandable = true
            };
            TemperatureStatusItem.DescriptionsAdd(temperatureExtraStatusDescription);
            PowerStatusItem.DescriptionsAdd(BatteryPercentageStatusDescription);
            BatteryPercentageStatusDescription.IsExpandable = true;
            PreRecordingBufferLength = JalvonoTool.PreRecordingBufferLength;
            // Debounced transitions reach the replay subject inCutDebounceTime after their
            // timestamp, so the window is shortened by that amount. Each transition kept in the
            // replay therefore has a timestamp no older than one full pre-recording buffer length.
            // PreRecordingBufferLength must already be set above for this to hold.
            inCutReplay = new ReplaySubject<(DateTime, bool)>(PreRecordingBufferLength - inCutDebounceTime);
        }

        public bool IsReady => State == ToolRepresentationState.Ready;

        public DeflectionCalibrator StartDeflectionCalibration()
        {
            return ConnectedTool?.StartDeflectionCalibration();
        }

        public bool IsDeflectionCalibrated => ConnectedTool?.IsDeflectionCalibrated ?? false;

        public DeflectionCalibrator StartDeflectionCalibration(int sampleCount, double stepTolerance, double minimumRsquared)
        {
            return ConnectedTool?.StartDeflectionCalibration(sampleCount, stepTolerance, minimumRsquared);
        }

        public ForceCalibrator StartForceCalibration(int sampleCount, double minimumRsquared, string? path = null)
        {
            return ConnectedTool?.StartForceCalibration(sampleCount, minimumRsquared, path);
        }

        public DateTime? LastDeflectionCalibration => ConnectedTool?.GetLastDeflectionCalibration();

        /// <summary>
        /// A name is valid only if it is non-empty, at most 20 UTF-8 bytes long and begins with
        /// ToolNamePrefix followed by a space. Because the limit is counted in bytes, a character
        /// that encodes to two bytes uses up two of the 20.
        /// </summary>
        public override bool IsToolNameValid(string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
            {
                return false;
            }

            if (!IsToolNameLengthValid(toolName, out var _))
            {
                return false;
            }

            if (!toolName.StartsWith(ToolNamePrefix + " "))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// After a recording ends, the data model derives its automatic points of interest from the
        /// recorded data.
        /// </summary>
        public override async Task PostRecordingJobAsync(BrameNiaDataModel dataModel)
        {

            await dataModel.CreateAutoPointOfInterestsAsync();
        }

        public bool IsAutoStrainReset => ConnectedTool?.IsAutoStrainReset ?? false;

        public void StartStrainOffsetTriggering()
        {
            ConnectedTool?.StartStrainOffsetTriggering();
        }

        public void StopStrainOffsetTriggering()
        {
            ConnectedTool?.StopStrainOffsetTriggering();
        }

        /// <summary>
        /// Releases the recording-time subscriptions; the token-bound live subscriptions are ended
        /// separately when OnStateChanged cancels the token source.
        /// </summary>
        protected override void DisconnectCleanup()
        {
            subscriptions?.Dispose();
        }

        /// <summary>
        /// Warning and Critical set the attention level and retitle the shared notification, adding
        /// it only if it is missing. Any other state clears the attention level and removes the
        /// notification, so repeated states never create duplicates.
        /// </summary>
        private void TemperatureWarning_OnNext(WarningState warningState)
        {
            switch (warningState)
            {
                case WarningState.Warning:
                    TemperatureStatusItem.Attention = WarningStatus.Warning;
                    _temperatureWarningNotification.Title = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH;
                    _temperatureWarningNotification.IconCss = "text-warning";
                    if (!TemperatureStatusItem.Notifications.Contains(_temperatureWarningNotification))
                    {
                        TemperatureStatusItem.NotificationsAdd(_temperatureWarningNotification);
                    }

                    break;

                case WarningState.Critical:
                    TemperatureStatusItem.Attention = WarningStatus.Danger;
                    _temperatureWarningNotification.Title = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_OVER;
                    _temperatureWarningNotification.IconCss = "text-danger";
                    if (!TemperatureStatusItem.Notifications.Contains(_temperatureWarningNotification))
                    {
                        TemperatureStatusItem.NotificationsAdd(_temperatureWarningNotification);
                    }

                    break;

                default:
                    TemperatureStatusItem.Attention = WarningStatus.None;
                    if (TemperatureStatusItem.Notifications.Contains(_temperatureWarningNotification))
                    {
                        TemperatureStatusItem.NotificationsRemove(_temperatureWarningNotification);
                    }

                    break;
            }
        }

        /// <summary>
        /// Hysteresis with thresholds 50 and 70 and a tolerance of 1 keeps the icon from flickering
        /// near a boundary. At icon 75, a reading of 70.5 keeps 75 and 71.5 switches to 100. From
        /// 100, a reading of 69.5 keeps 100 and 68.9 drops to 75. From 50, the icon rises to 75
        /// only above 51 and to 100 only above 71.
        /// </summary>
        private void Temperature_OnNext(double temperature)
        {
            const int lowerTemperatureThreshold = 50;
            const int higherTemperatureThreshold = 70;
            const int tolerance = 1;

            if (temperatureIcon == 100)
            {
                if (temperature < lowerTemperatureThreshold - tolerance)
                {
                    temperatureIcon = 50;
                }
                else
                if (temperature < higherTemperatureThreshold - tolerance)
                {
                    temperatureIcon = 75;
                }
            }
            else
            if (temperatureIcon == 75)
            {
                if (temperature > higherTemperatureThreshold + tolerance)
                {
                    temperatureIcon = 100;
                }
                else
                if (temperature < lowerTemperatureThreshold - tolerance)
                {
                    temperatureIcon = 50;
                }
            }
            else
            if (temperatureIcon == 50)
            {
                if (temperature > higherTemperatureThreshold + tolerance)
                {
                    temperatureIcon = 100;
                }
                else
                if (temperature > lowerTemperatureThreshold + tolerance)
                {
                    temperatureIcon = 75;
                }
            }


            TemperatureStatusItem.IconName = $"temperature_{temperatureIcon}";

            // The raw temperature is converted to the display unit, and that unit's key is stored
            // alongside it, so the number and the unit always come from the same setting.
            var displayTemperature = UnitHelper.GetUITemperature(temperature);
            TemperatureStatusItem.Descriptions.ElementAt(0).Number = displayTemperature;
            TemperatureStatusItem.Descriptions.ElementAt(0).Unit = UnitHelper.TemperatureUnitKey;
        }

        /// <summary>
        /// Only processing blocks the connected tool provides are wired into the streaming data; a
        /// missing block leaves its inputs unset and its setup-data flag false. The stream is
        /// started last, after StreamingData, SetupData and Information are filled in, so
        /// subscribers find everything in place once Ready is returned.
        /// </summary>
        protected override async Task<ToolRepresentationState> InitializeImplementationAsync(CancellationToken cancellationToken)
        {
            Features = new List<AppFeature>
            {
                AppFeature.ToolSetupPage,
                AppFeature.LiveViewBase,
                AppFeature.LiveViewLoad,
                AppFeature.MachineConnectivity,
                AppFeature.DeflectionCalibration,
                AppFeature.RecordPage,
            };

            var jalvonoStreamingData = new JalvonoStreamingData(ConnectedTool);

            var setupData = new SilentToolsSetupData();

            if (ConnectedTool.Processing.ToolLevelAngle != null)
            {
                jalvonoStreamingData.AngleInternal.Input = ConnectedTool.Processing.ToolLevelAngle.OutputAngle;
                jalvonoStreamingData.AngleValidInternal.Input = ConnectedTool.Processing.ToolLevelAngle.OutputAngleValid;
            }

            if (ConnectedTool.Processing.Load != null)
            {
                setupData.IsLoadAvailable = true;

                jalvonoStreamingData.LoadInternal.Input = ConnectedTool.Processing.Load.OutputLoad;
                jalvonoStreamingData.ForceXInternal.Input = ConnectedTool.Processing.Load.OutputForceX;
                jalvonoStreamingData.ForceYInternal.Input = ConnectedTool.Processing.Load.OutputForceY;
                jalvonoStreamingData.ForceZInternal.Input = ConnectedTool.Processing.Load.OutputForceZ;

                // The load block clears the deflection flag, but the deflection check below runs
                // afterwards, so a tool with both blocks ends up with deflection available.
                setupData.IsDeflectionAvailable = false;
            }

            if (ConnectedTool.Processing.Deflection != null)
            {
                setupData.IsDeflectionAvailable = true;
                jalvonoStreamingData.DeflectionInternal.Input = ConnectedTool.Processing.Deflection.OutputDeflection;
            }

            if (ConnectedTool.Processing.Temperature != null)
            {
                setupData.IsTemperatureAvailable = true;
                jalvonoStreamingData.TemperatureInternal.Input = ConnectedTool.Processing.Temperature.OutputTemperature;
            }

            if (ConnectedTool.Processing.SurfaceQuality != null)
            {
                setupData.IsSurfaceQualityAvailable = true;

                jalvonoStreamingData.SurfaceFinishInternal.Input = ConnectedTool.Processing.SurfaceQuality.OutputSurfaceFinish;
                jalvonoStreamingData.VibrationInternal.Input = ConnectedTool.Processing.SurfaceQuality.OutputVibration;
                jalvonoStreamingData.SurfaceFinishAccInternal.Input = ConnectedTool.Processing.SurfaceQuality.OutputFinishAccelerance;
            }

            if (ConnectedTool.Processing.InCut != null)
            {
                jalvonoStreamingData.InCutCertaintyInternal.Input = ConnectedTool.Processing.InCut.OutputInCutCertainty;
                jalvonoStreamingData.InCutInternal.Input = ConnectedTool.Processing.InCut.OutputInCut;
                setupData.CutDetectionSensitivity = ConnectedTool.Processing.InCut.InCutSensitivity;
            }

            // Power inputs are wired only when the tool runs from a battery; OnStateChanged and
            // SubscribeData make the same check before showing power status.
            if (ConnectedTool.Processing.Power != null && ConnectedTool.Processing.Power.IsBatterySource)
            {
                jalvonoStreamingData.ExternalPowerConnectedInternal.Input = ConnectedTool.Processing.Power.ExternalPowerConnected;
                jalvonoStreamingData.BatteryConnectedInternal.Input = ConnectedTool.Processing.Power.BatteryConnected;
                jalvonoStreamingData.BatteryPercentageInternal.Input = ConnectedTool.Processing.Power.BatteryPercentage;
                jalvonoStreamingData.BatteryChargingInternal.Input = ConnectedTool.Processing.Power.BatteryCharging;
                jalvonoStreamingData.BatteryTimeRemainingEmptyInternal.Input = ConnectedTool.Processing.Power.BatteryTimeRemainingEmpty;
            }

            StreamingData = jalvonoStreamingData;

            // Unset common settings fall back to fixed values. MaxForceLimit reads the resulting
            // LoadMaximum, so it is 5001 when the tool stores no load maximum.
            var commonAppSettings = ConnectedTool.GetCommonAppSettings();
            Information.TemperatureMaximum = commonAppSettings.TemperatureMaximum ?? 60;
            Information.CoolantPressureMaximum = commonAppSettings.CoolantPressureMaximum ?? 75;
            Information.LoadMaximum = commonAppSettings.LoadMaximum ?? 5001;

            // The setup data uses 75 when no maximum is stored, while Information uses 60 for the
            // same missing value.
            setupData.TemperatureMaximum = (double)(commonAppSettings.TemperatureMaximum ?? 75);

            var blobs = ConnectedTool.GetCombinedAppSettings();
            // Target angle and preset partitions come only from accelerometer settings; without
            // them the setup data keeps its defaults.
            if (blobs.Accelerometer is { } accelerometerAppSettings)
            {
                ((ISetupData)setupData).SetTargetAngle(accelerometerAppSettings.TargetAngle ?? 0);
                
                if (accelerometerAppSettings.TryGetCurrentProcessPreset(out var processPreset))
                {
                    // The three surface bands are contiguous, because each band starts where the
                    // previous one ends: display minimum to finishing, finishing to medium, medium
                    // to roughing. The two vibration bands below follow the same pattern.
                    setupData.SurfaceFinishPartitions = new List<Partition>
                    {
                        new()
                        {
                            Index = 1,
                            Id = "Surface_Finishing",
                            Start = processPreset.SurfaceRoughnessDisplayMinimum,
                            End = processPreset.SurfaceRoughnessFinishing,
                        },
                        new()
                        {
                            Index = 2,
                            Id = "Surface_Medium",
                            Start = processPreset.SurfaceRoughnessFinishing,
                            End = processPreset.SurfaceRoughnessMedium,
                        },
                        new()
                        {
                            Index = 3,
                            Id = "Surface_Roughing",
                            Start = processPreset.SurfaceRoughnessMedium,
                            End = processPreset.SurfaceRoughnessRoughing,
                        },
                    };

                    setupData.VibrationPartitions = new List<Partition>
                    {
                        new()
                        {
                            Index = 1,
                            Id = "Surface_Acceptable",
                            Start = processPreset.VibrationLevelDisplayMinimum,
                            End = processPreset.VibrationLevelAcceptable,
                        },
                        new()
                        {
                            Index = 2,
                            Id = "Surface_NotAcceptable",
                            Start = processPreset.VibrationLevelAcceptable,
                            End = processPreset.VibrationLevelNotAcceptable,
                        },
                    };

                    setupData.CurrentProcessPresetName = processPreset.Name;
                }
            }

            SetupData = setupData;

            var firmwareInformation = ConnectedTool.GetFirmwareVersions();
            // Each firmware entry's key becomes the Id and its value the Version.
            var converted = firmwareInformation.Select(f => new FirmwareInformation { Id = f.Key, Version = f.Value });
            Information.FirmwareVersions = converted.ToList();

            await ConnectedTool.StartStreamAsync(cancellationToken);

            return ToolRepresentationState.Ready;
        }

        /// <summary>
        /// Entering Ready shows the power item (battery tools only) and the temperature item, then
        /// subscribes to the streams. Leaving Ready first ends any recording-time subscriptions,
        /// then removes the status items, resets the in-cut flag and cancels the token, which ends
        /// the live subscriptions. Because the method is async void, base.OnStateChanged and the
        /// Ready branch complete before the first await.
        /// </summary>
        protected override async void OnStateChanged(ValueChangedEventArgs<ToolRepresentationState> e)
        {
            base.OnStateChanged(e);

            if (e.NewValue == ToolRepresentationState.Ready)
            {
                if (ConnectedTool?.Processing.Power?.IsBatterySource ?? false)
                {
                    activeStatuses.Add(PowerStatusItem);
                }

                activeStatuses.Add(TemperatureStatusItem);

                SubscribeData();

            }
            else if (e.OldValue == ToolRepresentationState.Ready)
            {
                // Calling with false flushes any pending debounced in-cut transition and disposes
                // the recording subscriptions before the live streams are cancelled.
                await RecordingChangedAsync(false);

                RemoveStatuses();

                showsInCut = false;
                // The token source is set to null after disposal, so RecordingChangedAsync will
                // not start recording subscriptions until SubscribeData creates a new one.
                SubscriptionTokenSource?.Cancel();
                SubscriptionTokenSource?.Dispose();
                SubscriptionTokenSource = null;
            }
        }

        public CombinedAppSettings GetCombinedAppSettings()
        {
            return ConnectedTool?.GetCombinedAppSettings();
        }

        public Task SaveCombinedAppSettingsAsync(CombinedAppSettings settings)
        {
            return ConnectedTool?.SaveCombinedAppSettingsAsync(settings) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Builds one combined preset per accelerometer preset and takes the load and force limits
        /// from the strain preset with the same name, using the first match. If no strain preset
        /// has that name, the load maximum defaults to 1 and the force maximum to MaxForceLimit.
        /// SplitProcessPreset performs the reverse split when saving.
        /// </summary>
        public IReadOnlyCollection<ProcessPreset> GetProcessPresets()
        {
            if (ConnectedTool is null)
            {
                return Array.Empty<ProcessPreset>();
            }

            var accelerometerPresets = ConnectedTool.GetAccelerometerAppSettings().ProcessPresets;
            var strainPresets = ConnectedTool.GetStrainSourceAppSettings().ProcessPresets;

            var processPresets = new List<ProcessPreset>();

            foreach (var accelerometerPreset in accelerometerPresets)
            {
                processPresets.Add(new ProcessPreset
                {
                    Name = accelerometerPreset.Name,
                    SurfaceRoughnessDisplayMaximum = accelerometerPreset.SurfaceRoughnessDisplayMaximum,
                    SurfaceRoughnessDisplayMinimum = accelerometerPreset.SurfaceRoughnessDisplayMinimum,
                    SurfaceRoughnessFinishing = accelerometerPreset.SurfaceRoughnessFinishing,
                    SurfaceRoughnessMedium = accelerometerPreset.SurfaceRoughnessMedium,
                    SurfaceRoughnessRoughing = accelerometerPreset.SurfaceRoughnessRoughing,
                    VibrationLevelAcceptable = accelerometerPreset.VibrationLevelAcceptable,
                    VibrationLevelDisplayMaximum = accelerometerPreset.VibrationLevelDisplayMaximum,
                    VibrationLevelDisplayMinimum = accelerometerPreset.VibrationLevelDisplayMinimum,
                    VibrationLevelNotAcceptable = accelerometerPreset.VibrationLevelNotAcceptable,
                    InsertDurationSecondsWarning = accelerometerPreset.InsertDurationSecondsWarning,
                    InsertDurationSecondsWarningOver = accelerometerPreset.InsertDurationSecondsWarningOver,

                    LoadDisplayMaximum = strainPresets.Where(s => s.Name == accelerometerPreset.Name)
                        .FirstOrDefault()?.LoadDisplayMaximum ?? 1,
                    ForceDisplayMaximum = strainPresets.Where(s => s.Name == accelerometerPreset.Name)
                        .FirstOrDefault()?.ForceDisplayMaximum ?? MaxForceLimit
                });
            }

            return processPresets;
        }

        /// <summary>
        /// Without a connected tool the default accelerometer settings are used, and a missing
        /// index counts as 0.
        /// </summary>
        public int GetCurrentProcessPresetIndex()
        {
            var blob = ConnectedTool?.GetAccelerometerAppSettings() ??
                       DefaultBlobs.CreateDefaultAccelerometerAppSettings();

            return blob.ProcessPresetIndex ?? 0;
        }

        /// <summary>
        /// Every stream subscription made here is bound to the new token, except the one-shot
        /// battery setup, which ends by itself after its first value.
        /// </summary>
        private void SubscribeData()
        {
            if (StreamingData == null)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "StreamingData is null, cannot subscribe anything");
                }
                return;
            }
            else
            {
                SubscriptionTokenSource = new CancellationTokenSource();

                var cancellationToken = SubscriptionTokenSource?.Token ?? default;

                // The raw in-cut stream drives the recorder state and the status item on every
                // value; the distinct stream only feeds the debounce timer for in-cut points of
                // interest.
                StreamingData.InCut.Subscribe(InCut_OnNext, cancellationToken);
                StreamingData.InCut.DistinctUntilChanged().Subscribe(InCut_OnNextDistinct, cancellationToken);
                StreamingData.Temperature.Subscribe(Temperature_OnNext, cancellationToken);
                StreamingData.TemperatureWarning.Subscribe(TemperatureWarning_OnNext, cancellationToken);

                if (StreamingData is JalvonoStreamingData jalvonoStreamingData)
                {
                    // Delay the process status updates by the pre-recording buffer length to be able to start a recording with
                    // all process status updates that happened before the recording started.
                    jalvonoStreamingData.ProcessStatusHandler.RecordingSource.Delay(PreRecordingBufferLength)
                        .Subscribe(DelayedStatus_OnNext, cancellationToken);
                }

                if (ConnectedTool?.Processing.Power?.IsBatterySource ?? false)
                {
                    // The first battery reading switches the percentage description from its
                    // Unknown message to a numeric percentage display.
                    StreamingData.BatteryPercentage.Take(1)
                        .Subscribe(SetUpBatteryPercentStatus);
                    StreamingData.BatteryPercentage.Subscribe(BatteryPercentage_OnNext, cancellationToken);
                    StreamingData.BatteryTimeRemainingEmpty.Subscribe(BatteryTimeRemainingEmpty_OnNext, cancellationToken);
                }

                dataModelRecorderService = Backend.DataModelRecorder;

                if (dataModelRecorderService != null)
                {
                    // Concat runs each RecordingChangedAsync call to completion before the next
                    // one starts, so a start and a stop can never overlap even if their work is
                    // asynchronous.
                    dataModelRecorderService.IsRecordingObservable
                       .Select(isRecording => Observable.FromAsync(async () => await RecordingChangedAsync(isRecording)))
                       .Concat()
                       .Subscribe(cancellationToken);
                }
            }
        }

        /// <summary>
        /// The batteryPercent argument is not used; only the format of the description is changed.
        /// </summary>
        private void SetUpBatteryPercentStatus(double batteryPercent)
        {
            BatteryPercentageStatusDescription.Message = new StatusMessage(string.Empty, Array.Empty<object>());
            BatteryPercentageStatusDescription.NumberFormat = "F0";
            BatteryPercentageStatusDescription.Unit = "%";
        }

        private void DelayedStatus_OnNext((DateTime timestamp, IEnumerable<Guid> status) processStatus)
        {
            lastActiveProcessStatusFromBeforeBuffer = processStatus;
        }

        /// <summary>
        /// The stored timestamp is relative to the global reference time, in the same way as the
        /// process-status points of interest.
        /// </summary>
        private void AddInCutPoi((DateTime timestamp, bool inCut) tuple)
        {
            var poi = new PointOfInterest
            {
                Source = PointOfInterestSource.DetectedAutomaticallyLive,
                TypeId = Guid.Parse(tuple.inCut ? ToolingPointOfInterestGuids.InCutGuid : ToolingPointOfInterestGuids.OutOfCutGuid),
                StorageTimestamp = tuple.timestamp - RecordingSource.GlobalReferenceTime
            };

            dataModelRecorderService?.AddPointOfInterest(poi);
        }

        /// <summary>
        /// Debounce: the first change starts a one-shot timer carrying the change time and the new
        /// state. A second change within 2 seconds disposes the timer, so a quick in-out flicker
        /// adds no point of interest. A third change starts a new timer. For example, entering the
        /// cut at t=0 and staying in it adds an in-cut point stamped t=0 when the timer fires at
        /// t=2.
        /// </summary>
        private void InCut_OnNextDistinct(bool isInCut)
        {
            if (inCutAddPoiTimer == null)
            {
                inCutAddPoiTimer = new Timer(InCutAddPoiTimerCallback, (DateTime.UtcNow, isInCut), inCutDebounceTime, Timeout.InfiniteTimeSpan);
            }
            else
            {
                inCutAddPoiTimer?.Dispose();
                inCutAddPoiTimer = null;
            }
        }

        /// <summary>
        /// Pushes the debounced transition into the replay, which reaches AddInCutPoi immediately
        /// while recording. Clearing the field also signals RecordingChangedAsync that the flush is
        /// finished.
        /// </summary>
        private void InCutAddPoiTimerCallback(object? state)
        {
            if (state != null)
            {
                inCutReplay.OnNext(((DateTime, bool))state);
            }

            inCutAddPoiTimer?.Dispose();
            inCutAddPoiTimer = null;
        }

        /// <summary>
        /// On start, any previous recording subscriptions are replaced. The process-status feed
        /// begins with the status from one buffer length ago, followed by live changes. Subscribing
        /// to the replay adds points for buffered in-cut transitions. On stop, a pending in-cut
        /// timer is fired at once, and the method polls every 50 ms until the callback has run.
        /// This means the last transition is recorded before the subscriptions are disposed.
        /// </summary>
        private async Task RecordingChangedAsync(bool isRecording)
        {
            if (StreamingData is JalvonoStreamingData jalvonoStreamingData)
            {
                if (isRecording && SubscriptionTokenSource != null)
                {
                    subscriptions?.Dispose();
                    // Consecutive status values that the comparer considers equal are dropped, so
                    // only status changes become recorded process statuses.
                    subscriptions = new CompositeDisposable(
                        jalvonoStreamingData.ProcessStatusHandler.RecordingSource
                        .DistinctUntilChanged(new GuidEnumerableEqualityComparer())
                        .StartWith(lastActiveProcessStatusFromBeforeBuffer)
                        .Subscribe(ProcessStatus_OnNext),
                        inCutReplay.Subscribe(AddInCutPoi));
                }
                else
                {
                    if (inCutAddPoiTimer != null)
                    {
                        inCutAddPoiTimer.Change(0, -1);
                        while (inCutAddPoiTimer != null)
                        {
                            await Task.Delay(50);
                        }
                    }

                    subscriptions?.Dispose();
                    subscriptions = null;
                }
            }
        }

        /// <summary>
        /// A status update can contain several active statuses; each one becomes its own
        /// process-status entry with the same timestamp.
        /// </summary>
        private void ProcessStatus_OnNext((DateTime timestamp, IEnumerable<Guid> status) statusGuid)
        {
            foreach (var activeStatusGuid in statusGuid.status)
            {
                var poi = new PointOfInterest
                {
                    Source = PointOfInterestSource.ProcessStatus,
                    TypeId = activeStatusGuid,
                    StorageTimestamp = statusGuid.timestamp - RecordingSource.GlobalReferenceTime
                };

                dataModelRecorderService?.AddProcessStatus(poi);
            }
        }

        /// <summary>
        /// Removes every status item this class adds.
        /// </summary>
        private void RemoveStatuses()
        {
            activeStatuses.Remove(PowerStatusItem);
            activeStatuses.Remove(TemperatureStatusItem);
            activeStatuses.Remove(InCutStatusItem);
        }

        /// <summary>
        /// A running recording is stopped before the stream, so the recording is finished while
        /// data is still flowing.
        /// </summary>
        protected override async Task PreDisconnectAsync()
        {
            if (ConnectedTool != null)
            {
                if (Backend is IJalvonoBackend jalvonoBackend && jalvonoBackend.DataModelRecorder.IsRecording)
                {
                    await jalvonoBackend.DataModelRecorder.StopRecordingAsync();
                }

                await ConnectedTool.StopStreamAsync();
            }
        }

        /// <summary>
        /// Returns null when the device cannot provide both an input and an output stream.
        /// </summary>
        protected internal override JalvonoTool CreateTool()
        {
            if (Device is IStreamConnectableDevice device && device.InputStream != null && device.OutputStream != null)
            {
                return new JalvonoTool(device.InputStream, device.OutputStream);
            }

            return null;
        }

        /// <summary>
        /// Only publishes the angle to the target-angle source; nothing is written to the tool
        /// here.
        /// </summary>
        public async Task SaveTargetAngleAsync(double targetAngle)
        {
            _targetAngle.AddData(targetAngle);
        }

        /// <summary>
        /// These return null whenever the tool, its processing or its tool-level block is missing.
        /// </summary>
        ISingleDataSource<double> IToolLevelSource.Angle => ConnectedTool?.Processing?.ToolLevelAngle?.OutputAngle;
        ISingleDataSource<bool> IToolLevelSource.AngleValid => ConnectedTool?.Processing?.ToolLevelAngle?.OutputAngleValid;
        ISingleDataSource<double> IToolLevelSource.TargetAngle => _targetAngle;

        List<string> ISetToolName.DeviceNameFilters => Backend.DeviceNameFilters;

        /// <summary>
        /// Does nothing if any link from the tool to the load pre-processing is missing.
        /// </summary>
        public void ResetLoadOffset()
        {
            ConnectedTool?.Processing?.Load?.PreProcessing?.ResetOffsets();
        }

        public string SurfaceRoughnessNameKey => KeyPhrase.Quantity_Intensity;
        public string VibrationLevelNameKey => KeyPhrase.Quantity_Chatter;

        public bool IsSettingLoadLimit { get; }
        public double MaxForceLimit => Information.LoadMaximum;

        /// <summary>
        /// Runs on every in-cut value, not only on changes. The first in-cut value shows the status
        /// item, requests auto-recording and cancels a pending auto-stop. Each out-of-cut value
        /// removes the item and withdraws the auto-record request, and it requests an auto-stop
        /// only when leaving a shown in-cut state. The vibration gate is open exactly while the
        /// tool is in cut.
        /// </summary>
        private void InCut_OnNext(bool inCut)
        {
            dataModelRecorderService?.SetInCutState(inCut);

            if (inCut)
            {
                if (!showsInCut)
                {
                    activeStatuses.Add(InCutStatusItem);
                    showsInCut = true;
                    dataModelRecorderService?.StartAutoRecordRequest(this);
                    dataModelRecorderService?.StopAutoStopRecordingRequest();
                }
            }
            else
            {
                if (showsInCut)
                {
                    dataModelRecorderService?.StartAutoStopRecordingRequest();
                }
                activeStatuses.Remove(InCutStatusItem);
                showsInCut = false;
                dataModelRecorderService?.StopAutoRecordRequest();
            }

            if (ConnectedTool?.Processing.SurfaceQuality != null)
            {
                ConnectedTool.Processing.SurfaceQuality.IsVibrationGateOpen = inCut;
            }
        }

        /// <summary>
        /// Sets the icon and number, then either clears every battery warning when external power
        /// is connected or evaluates the battery level.
        /// </summary>
        private void BatteryPercentage_OnNext(double batteryPercentage)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "BatteryPercentage_OnNext: {0}, ExternalPower: {1}", batteryPercentage, StreamingData.ExternalPowerConnected.Output);
            }

            // The percentage is rescaled from 0–100 to 0–7 and rounded; 0 gives battery_0_bar, and
            // any result above 6 uses battery_full instead of a bar count.
            var val = (int)Math.Round(NumberOperations.Map(batteryPercentage, 0, 100, 0.0, 7.0));
            var iconName = $"battery_{val}_bar";
            if (val > 6)
            {
                iconName = "battery_full";
            }

            BatteryPercentageStatusDescription.Number = batteryPercentage;
            BatteryPercentageStatusDescription.IconName = iconName;

            // With external power connected, the low-battery attention, notification and critical
            // popup are cleared, and the critical flag is reset so that a later critical drop
            // notifies again.
            if (StreamingData?.ExternalPowerConnected?.Output ?? false)
            {
                var _ = StreamingData!.BatteryConnected.Output;
                PowerStatusItem.Attention = WarningStatus.None;
                if (PowerStatusItem.Notifications.Contains(_lowBatteryStatus))
                {
                    PowerStatusItem.NotificationsRemove(_lowBatteryStatus);
                }

                if (batteryCriticalNotification != null)
                {
                    Backend.Notification.CloseNotification(this, batteryCriticalNotification);
                    batteryCriticalNotification = null;
                }
                isBatteryCriticalNotified = false;
            }
            else
            {
                PowerStatusItem.IconName = iconName;

                // Critical is below 6 and low is below 15. The margin of 1 adds hysteresis when
                // the battery level recovers.
                var lowBatteryThreshold = 15;
                var lowBatteryCriticalThreshold = 6;
                var limitMargin = 1;

                if (batteryPercentage < lowBatteryCriticalThreshold)
                {
                    PowerStatusItem.Attention = WarningStatus.Danger;
                    _lowBatteryStatus.Title = SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL;
                    _lowBatteryStatus.IconCss = "text-danger";
                    if (!PowerStatusItem.Notifications.Contains(_lowBatteryStatus))
                    {
                        PowerStatusItem.NotificationsAdd(_lowBatteryStatus);
                    }

                    if (!isBatteryCriticalNotified)
                    {
                        batteryCriticalNotification = Backend.Notification.Notify(this, SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL, SilentToolsKeyPhrase.Battery_CriticallyLowMessage, null, NotificationPriority.Info);

                        isBatteryCriticalNotified = true;
                    }
                }
                else
                {
                    if (batteryPercentage < lowBatteryThreshold)
                    {
                        // Leaving Danger requires reaching at least 7. For example, a reading of
                        // 6.5 after a critical one returns early and stays Danger, while 7.2
                        // switches to Warning. The flag reset below lets a new drop under 6 raise
                        // the popup again.
                        if (PowerStatusItem.Attention == WarningStatus.Danger && batteryPercentage < lowBatteryCriticalThreshold + limitMargin)
                        {
                            return;
                        }
                        PowerStatusItem.Attention = WarningStatus.Warning;
                        _lowBatteryStatus.Title = SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW;
                        _lowBatteryStatus.IconCss = "text-warning";
                        if (!PowerStatusItem.Notifications.Contains(_lowBatteryStatus))
                        {
                            PowerStatusItem.NotificationsAdd(_lowBatteryStatus);
                        }

                        isBatteryCriticalNotified = false;
                    }
                    else
                    {
                        // Leaving Warning requires reaching at least 16. For example, 15.5 after a
                        // low reading stays Warning, while 16 clears the attention level and the
                        // notification.
                        if (PowerStatusItem.Attention == WarningStatus.Warning && batteryPercentage < lowBatteryThreshold + limitMargin)
                        {
                            return;
                        }
                        PowerStatusItem.Attention = WarningStatus.None;
                        if (PowerStatusItem.Notifications.Contains(_lowBatteryStatus))
                        {
                            PowerStatusItem.NotificationsRemove(_lowBatteryStatus);
                        }

                        isBatteryCriticalNotified = false;
                    }
                }
            }
        }

        /// <summary>
        /// Combines the new remaining time with the latest battery percentage to pick the message.
        /// </summary>
        private void BatteryTimeRemainingEmpty_OnNext(TimeSpan timeRemainingEmpty)
        {
            if (StreamingData == null)
            {
                return;
            }

            var remainingTimeString = GetBatteryTimeRemainingString(StreamingData.BatteryPercentage.Output, timeRemainingEmpty);
            BatteryTimeRemainingEmptyStatusDescription.Message = remainingTimeString;
        }

        /// <summary>
        /// Full and empty take precedence over the time. A zero time means the estimate is not
        /// available yet. Over 10 hours is capped as a 10+ hour message, over 1 hour shows hours
        /// plus minutes rounded down to tens, and anything else shows whole minutes. For example, 2
        /// h 37 min gives hours 2 and minutes floor(3.7)*10 = 30, and 45 min gives 45.
        /// </summary>
        private static StatusMessage GetBatteryTimeRemainingString(double batteryPercentage, TimeSpan timeRemaining)
        {
            if (batteryPercentage >= 100.0)
            {
                return new StatusMessage(SilentToolsKeyPhrase.Battery_Full);
            }

            if (batteryPercentage <= 0)
            {
                return new StatusMessage(SilentToolsKeyPhrase.Battery_Empty);
            }

            if (!object.Equals(timeRemaining, TimeSpan.Zero))
            {
                if (timeRemaining.TotalHours > 10)
                {
                    return new StatusMessage("10{0}+", SilentToolsKeyPhrase.Time_Hour_Short);
                }
                else
                if (timeRemaining.TotalHours > 1)
                {
                    return new StatusMessage("{0} {1} {2} {3}", timeRemaining.Hours, SilentToolsKeyPhrase.Time_Hour_Short,
                        Math.Floor(timeRemaining.Minutes / 10.0) * 10, SilentToolsKeyPhrase.Time_Minute_Short);
                }
                else
                {
                    return new StatusMessage("{0} {1}", timeRemaining.Minutes, SilentToolsKeyPhrase.Time_Minute_Short);
                }
            }
            else
            {
                return new StatusMessage(SilentToolsKeyPhrase.Battery_Calculating);
            }
        }

        /// <summary>
        /// The limit is counted in UTF-8 bytes, not characters; maxLength always reports 20.
        /// </summary>
        public bool IsToolNameLengthValid(string toolName, out int maxLength)
        {
            maxLength = 20;
            if (Encoding.UTF8.GetByteCount(toolName) > maxLength)
            {
                return false;
            }

            return true;
        }

        public bool IsInvalidCharInToolName(string toolName, out string invalid)
        {
            invalid = String.Empty;
            return false;
        }

        /// <summary>
        /// Each combined preset is split into an accelerometer part and a strain part, so both
        /// lists keep the same order and length. Both lists replace the stored ones, and the
        /// processing is refreshed after saving so that the new limits take effect.
        /// </summary>
        public async Task SaveProcessPresetListAsync(IEnumerable<ProcessPreset> processPresets, int? currentPresetIndex)
        {
            var blobs = ConnectedTool.GetCombinedAppSettings();
            var accelerometerBlob = blobs.Accelerometer;
            var strainSourceBlob = blobs.StrainSource;

            var convertedAccelerometerBlobs = new List<AccelerometerProcessPreset>();
            var convertedStrainSourceBlobs = new List<StrainProcessPreset>();

            foreach (var oldProcessPreset in processPresets)
            {
                var (accelerometerPreset, strainProcessPreset) = SplitProcessPreset(oldProcessPreset);

                convertedAccelerometerBlobs.Add(accelerometerPreset);
                convertedStrainSourceBlobs.Add(strainProcessPreset);
            }

            // A null index keeps the stored index. Otherwise the index is clamped to the list:
            // with 3 presets, 5 becomes 2 and -2 becomes 0. An empty list first gives -1, and the
            // lower clamp then turns that into 0.
            if (currentPresetIndex != null)
            {
                // Clamp to min/max index
                if (currentPresetIndex >= convertedAccelerometerBlobs.Count)
                {
                    currentPresetIndex = convertedAccelerometerBlobs.Count - 1;
                }

                if (currentPresetIndex < 0)
                {
                    currentPresetIndex = 0;
                }

                accelerometerBlob.ProcessPresetIndex = currentPresetIndex;
            }

            accelerometerBlob.ProcessPresets = convertedAccelerometerBlobs;
            strainSourceBlob.ProcessPresets = convertedStrainSourceBlobs;

            await ConnectedTool!.SaveCombinedAppSettingsAsync(blobs);

            StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Updates the in-memory setup data first, then persists the value in the tool's common
        /// settings.
        /// </summary>
        public async Task SaveCutDetectionSensitivityAsync(double cutDetectionSensitivity)
        {
            SetupData?.SetCutDetectionSensitivity(cutDetectionSensitivity);

            var commonAppSettings = ConnectedTool.GetCommonAppSettings();
            commonAppSettings.InCutSensitivity = cutDetectionSensitivity;
            await ConnectedTool.SaveCommonAppSettingsAsync(commonAppSettings);
        }

        /// <summary>
        /// Every accelerometer field is copied one to one. The strain part keeps only the name and
        /// the two limits, and the force maximum is rounded to an integer with Math.Round's default
        /// to-even rule, so 12.5 becomes 12.
        /// </summary>
        private static (AccelerometerProcessPreset, StrainProcessPreset) SplitProcessPreset(ProcessPreset processPreset)
        {
            var accelerometerProcessPreset = new AccelerometerProcessPreset();

            accelerometerProcessPreset.Name = processPreset.Name;
            accelerometerProcessPreset.SurfaceRoughnessDisplayMaximum = processPreset.SurfaceRoughnessDisplayMaximum;
            accelerometerProcessPreset.SurfaceRoughnessDisplayMinimum = processPreset.SurfaceRoughnessDisplayMinimum;
            accelerometerProcessPreset.SurfaceRoughnessFinishing = processPreset.SurfaceRoughnessFinishing;
            accelerometerProcessPreset.SurfaceRoughnessMedium = processPreset.SurfaceRoughnessMedium;
            accelerometerProcessPreset.SurfaceRoughnessRoughing = processPreset.SurfaceRoughnessRoughing;
            accelerometerProcessPreset.VibrationLevelAcceptable = processPreset.VibrationLevelAcceptable;
            accelerometerProcessPreset.VibrationLevelDisplayMaximum = processPreset.VibrationLevelDisplayMaximum;
            accelerometerProcessPreset.VibrationLevelDisplayMinimum = processPreset.VibrationLevelDisplayMinimum;
            accelerometerProcessPreset.VibrationLevelNotAcceptable = processPreset.VibrationLevelNotAcceptable;
            accelerometerProcessPreset.InsertDurationSecondsWarning = processPreset.InsertDurationSecondsWarning;
            accelerometerProcessPreset.InsertDurationSecondsWarningOver = processPreset.InsertDurationSecondsWarningOver;

            var strainProcessPreset = new StrainProcessPreset()
            {
                Name = processPreset.Name,
                LoadDisplayMaximum = processPreset.LoadDisplayMaximum,
                ForceDisplayMaximum = (int)Math.Round(processPreset.ForceDisplayMaximum)
            };

            return (accelerometerProcessPreset, strainProcessPreset);
        }

        /// <summary>
        /// Does nothing when no streaming data exists yet.
        /// </summary>
        public void ResetInsertCounters()
        {
            StreamingData?.ResetInsertCounters();
        }

        public ISingleDataSource<bool> IsSystemUnavailable => IsSystemUnavailableSource;
    }
}
