/*
 * Connects one streaming tool to the backend's status display, recorder and stored settings.
 * InitializeImplementationAsync wires each available processing block's outputs into a
 * streaming-data object, builds setup data from the tool's stored app settings and starts the
 * stream. Entering Ready through OnStateChanged adds the status items, subscribes handlers for
 * in-cut, temperature, battery and power streams under one shared cancellation token, and starts a
 * periodic availability check. In-cut changes drive automatic recording requests, and while a
 * recording runs, delayed process statuses and debounced in-cut points of interest are passed to
 * the recorder service. Leaving Ready stops the recording-only subscriptions, removes the statuses
 * and cancels the shared token. The preset methods read and rewrite the accelerometer and strain
 * settings blobs together.
 */
using LiteDB;

using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;

using RALBETO.LicenseManagement.Mitedor.Core.Model;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    /// <summary>
    /// Defines the <see cref="SilentToolsRepresentation" />
    /// </summary>
    public class SilentToolsRepresentation : ToolRepresentation<SilentToolsPlusTool, SilentToolsToolInformation>, IToolLevelSource, IToolCheckSource, ISetToolName, ISetPresets, ISetCutDetectionSensitivity, IProcessStatus, ILoadSource
    {
        /// <summary>
        /// The time tolerance of the In Cut signal to be considered equal. If the In Cut signal changes faster than this, we do not add new POI.
        /// </summary>
        private static readonly TimeSpan inCutDebounceTime = TimeSpan.FromSeconds( 2 );

        /// <summary>
        /// Gets the BatteryPercentageStatusDescription.
        /// </summary>
        StatusDescription _BatteryPercentageStatusDescription;

        /// <summary>
        /// Gets the BatteryTimeRemainingEmptyStatusDescription.
        /// </summary>
        StatusDescription _BatteryTimeRemainingEmptyStatusDescription;

        /// <summary>
        /// Gets the ExternalPowerConnectedStatusDescription.
        /// </summary>
        StatusDescription _ExternalPowerConnectedStatusDescription;

        /// <summary>
        /// Gets the BatteryChargingStatusDescription.
        /// </summary>
        StatusDescription _BatteryChargingStatusDescription;

        /// <summary>
        /// Gets the warning status item indicating if the temperature is present or not.
        /// </summary>
        StatusItem TemperatureStatusItem { get; } = new( "temperature_75" );

        /// <summary>
        /// Gets the warning status item indicating if the tool is in cut or not.
        /// </summary>
        StatusItem InCutStatusItem { get; } = new( "tool_sensored" );

        /// <summary>
        /// Gets the warning status item indicating if the power status.
        /// </summary>
        StatusItem PowerStatusItem { get; } = new( "battery_unknown" );

        // Locks For State Changes
        private readonly System.Threading.Lock inCutLockObject = new();
        /// <summary>
        /// Indicates if the tool is currently in cut. This flag only changes to true if the in cut status changes.
        /// Example: Tool is not in Cut -> tool still not in cut -> tool is now in cut.
        /// The flag is only true at the third call, so no multiple recordings are started.
        /// </summary>
        bool showsInCut;

        /// <summary>
        /// Indicates if the critical battery notification has been shown.
        /// </summary>
        bool isBatteryCriticalNotified;

        /// <summary>
        /// The currently shown critical battery notification.
        /// </summary>
        INotification batteryCriticalNotification;

        /// <summary>
        /// The recorder service used for automatic recordings and points of interest.
        /// </summary>
        IDataModelRecorderService dataModelRecorderService;

        /// <summary>
        /// Cancels the data subscriptions.
        /// </summary>
        CancellationTokenSource SubscriptionTokenSource;

        /// <summary>
        /// Cancels the subscriptions that are only active while recording.
        /// </summary>
        CancellationTokenSource recordingSubscriptionTokenSource;

        /// <summary>
        /// The warning notification for temperature status.
        /// </summary>
        private StatusNotification _temperatureWarningNotification = new( "temperature_100", SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH, "", "", "", false );

        /// <summary>
        /// The temperature icon used.
        /// </summary>
        private int temperatureIcon = 75;

        /// <summary>
        /// The warning notification for low power status.
        /// </summary>
        private StatusNotification _lowBatteryStatus = new( "battery_alert", SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW, "", "", "", false );

        /// <summary>
        ///     Initializes a new instance of the <see cref="SilentToolsRepresentation" /> class.
        /// </summary>
        public SilentToolsRepresentation()
        {
            // The level check comes first, so the interpolated message string is built only when
            // trace output is enabled.
            if( Log.CheckLogLevel( LogLevel.Trace ) ) { Log.Write( LogLevel.Trace, $"{nameof( SilentToolsRepresentation )} Constructor run" ); }

            // The buffer length is set by the tool type. SubscribeData uses it to delay the
            // process-status stream, so the delayed status always lags live data by this amount.
            this.PreRecordingBufferLength = SilentToolsPlusTool.PreRecordingBufferLength;

            // Each in-cut change is pushed into this subject only after the 2 s debounce timer
            // fires. The window is therefore the buffer minus 2 s: a change stamped at time t
            // arrives at t+2 s and drops out at t+buffer. For example, with a 10 s buffer, a new
            // recording subscriber gets every change stamped within the last 10 s.
            this.inCutReplay = new ReplaySubject<(DateTime Time, bool InCut)>( window: PreRecordingBufferLength - SilentToolsRepresentation.inCutDebounceTime );

            // Temperature_OnNext later overwrites the number and unit of this description by
            // reading the first element of Descriptions. It must therefore be the first
            // description added to TemperatureStatusItem.
            StatusDescription temperatureDescription = new( string.Empty, string.Empty, string.Empty, 25.0, "F0" )
            {
                IsExpandable = true
            };

            this.TemperatureStatusItem.DescriptionsAdd( temperatureDescription );
            // Reading these properties here also creates the cached battery descriptions. The same
            // instances are later found by Contains, inserted and removed on PowerStatusItem.
            this.BatteryPercentageStatusDescription.IsExpandable = true;
            this.BatteryTimeRemainingEmptyStatusDescription.IsExpandable = true;
            // The in-cut item has one fixed message. InCut_OnNext shows or hides it only by adding
            // it to or removing it from activeStatuses.
            this.InCutStatusItem.DescriptionsAdd( new StatusDescription( string.Empty, new StatusMessage( SilentToolsKeyPhrase.StatusEnum_CUT_IN ), string.Empty ) );
        }

        /// <summary>
        /// Gets the <see cref="IStreamingData"/> based on the type of tool
        /// </summary>
        public IStreamingData StreamingData { get; private set; }

        /// <summary>
        /// Gets this instance's <see cref="ISetupData"/>
        /// </summary>
        public ISetupData SetupData { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="ToolRepresentationState"/>
        /// </summary>
        public override ToolRepresentationState State
        {
            get => base.State;
            set
            {
                // The base setter runs first, so the new state is in place before the tool
                // information is written.
                base.State = value;

                // Reaching Ready upserts the current tool information, including the maxima and
                // firmware list filled in during initialization. Other states write nothing to the
                // database.
                if( value == ToolRepresentationState.Ready ) { this.Backend.ToolInformationDatabaseService.Upsert<SilentToolsToolInformation>( this.Information ); }
            }
        }

        /// <summary>
        /// Gets the SystemUnavailable states.
        /// </summary>
        public ISingleDataSource<bool> IsSystemUnavailable => IsSystemUnavailableSource;

        // Localized values
        StatusDescription BatteryPercentageStatusDescription => this._BatteryPercentageStatusDescription ?? (this._BatteryPercentageStatusDescription = new( SilentToolsKeyPhrase.Battery_Remaining_Full, SilentToolsKeyPhrase.Unknown, iconName: "battery_unknown" ));

        /// <summary>
        /// Each of these getters creates its description on first access and then returns the same
        /// cached instance. The Contains, Remove and Insert calls on PowerStatusItem depend on
        /// that, because they compare these objects.
        /// </summary>
        StatusDescription BatteryTimeRemainingEmptyStatusDescription => this._BatteryTimeRemainingEmptyStatusDescription ?? (this._BatteryTimeRemainingEmptyStatusDescription = new( SilentToolsKeyPhrase.Battery_Time_Remaining, SilentToolsKeyPhrase.Unknown, iconName: "access_time" ));

        StatusDescription ExternalPowerConnectedStatusDescription => _ExternalPowerConnectedStatusDescription ?? (_ExternalPowerConnectedStatusDescription = new( SilentToolsKeyPhrase.External_Power, SilentToolsKeyPhrase.Connected, iconName: "power" ));

        StatusDescription BatteryChargingStatusDescription => _BatteryChargingStatusDescription ?? (_BatteryChargingStatusDescription = new( SilentToolsKeyPhrase.Battery_Charging_Status, SilentToolsKeyPhrase.Battery_Charging, iconName: "battery_charging_full" ));

        /// <summary>
        /// Gets the SystemUnavailable states.
        /// </summary>
        DataSource<bool> IsSystemUnavailableSource { get; } = new();

        /// <summary>
        /// Reset the loadOffset to zero. Clears the Pre-Processing.
        /// </summary>
        public void ResetLoadOffset()
        {
            // Every member access is null-conditional, so the call does nothing when no tool is
            // connected or the tool has no load processing.
            this.ConnectedTool?.Processing?.Load?.PreProcessing?.ResetOffsets();
        }

        /// <summary>
        /// Reset the Insert Counters Should be done by specific tool representations.
        /// </summary>
        public void ResetInsertCounters()
        {
            // StreamingData is null before initialization and after DisconnectCleanup, and in that
            // case nothing is reset.
            this.StreamingData?.ResetInsertCounters();
        }

        /// <summary>
        /// Save Target angle to SetupData and to <see cref="StreamingData"/>
        /// </summary>
        /// <param name="targetAngle"></param>
        public async Task SaveTargetAngleAsync( double targetAngle )
        {
            // SetupData changes before the save is awaited. If the save throws, the setup value
            // already holds the new angle while the stored settings keep the old one.
            this.SetupData?.SetTargetAngle( targetAngle );
            var accelerometerSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            // The stored setting is single precision, so the angle keeps only about seven
            // significant digits. For example, 12.3456789 is stored as roughly 12.34568.
            accelerometerSettings.TargetAngle = (float) targetAngle;
            await this.ConnectedTool.SaveAccelerometerAppSettingsAsync( accelerometerSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId );
            // Processing is refreshed only after the save has completed.
            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Save in cut detection sensor to SetupData and to <see cref="StreamingData"/>
        /// </summary>
        /// <param name="cutDetectionSensitivity"></param>
        public async Task SaveCutDetectionSensitivityAsync( double cutDetectionSensitivity )
        {
            // The order matches SaveTargetAngleAsync, setup data first and then the stored common
            // settings. No UpdateProcessing call follows this save.
            this.SetupData?.SetCutDetectionSensitivity( cutDetectionSensitivity );
            var commonAppSettings = this.ConnectedTool.GetCommonAppSettings();
            commonAppSettings.InCutSensitivity = cutDetectionSensitivity;
            await this.ConnectedTool.SaveCommonAppSettingsAsync( commonAppSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId );
        }

        /// <summary>
        /// Remove a specified process preset from the tool
        /// </summary>
        public async Task RemoveProcessPresetAsync( ProcessPreset preset )
        {
            var accelerometerSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            var accelerometerPresets = accelerometerSettings.ProcessPresets;
            // Presets are matched by Name in both lists. First throws InvalidOperationException if
            // no accelerometer preset has that name, and this happens before either list is
            // changed or anything is saved.
            var accelerometerPresetToRemove = accelerometerPresets
                    .Where( ( p ) => p.Name == preset.Name )
                    .First();
            accelerometerPresets.Remove( accelerometerPresetToRemove );

            var strainSettings = this.ConnectedTool.GetStrainSourceAppSettings();
            var strainPresets = strainSettings.ProcessPresets;
            // The strain list may lack the name, so FirstOrDefault leaves it untouched in that
            // case. If names repeat, only the first match is removed from each list.
            var strainPresetToRemove = strainPresets
                .Where( ( p ) => p.Name == preset.Name )
                .FirstOrDefault();
            if( strainPresetToRemove != null ) { strainPresets.Remove( strainPresetToRemove ); }

            // Both blobs are saved concurrently, and UpdateProcessing waits until both saves
            // finish. A failure in either save surfaces from WhenAll and skips the refresh.
            await Task.WhenAll(
                this.ConnectedTool.SaveAccelerometerAppSettingsAsync( accelerometerSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId ),
                this.ConnectedTool.SaveStrainSourceAppSettingsAsync( strainSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId )
                );
            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Remove a process preset from the tool settings at the specified index.
        /// </summary>
        public async Task RemoveProcessPresetAsync( int index )
        {
            var accelerometerSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            var accelerometerPresets = accelerometerSettings.ProcessPresets;
            // The index addresses the accelerometer list only. The strain partner is looked up
            // afterwards by the removed preset's name, so its position in the strain list does not
            // matter.
            var removedAccelPreset = accelerometerPresets[index];
            accelerometerPresets.RemoveAt( index );

            var strainSettings = this.ConnectedTool.GetStrainSourceAppSettings();
            var strainPresets = strainSettings.ProcessPresets;
            var removedStrainPreset = strainPresets
                .Where( ( p ) => p.Name == removedAccelPreset.Name )
                .FirstOrDefault();
            if( removedStrainPreset != null ) { strainPresets.Remove( removedStrainPreset ); }

            await Task.WhenAll(
                this.ConnectedTool.SaveAccelerometerAppSettingsAsync( accelerometerSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId ),
                this.ConnectedTool.SaveStrainSourceAppSettingsAsync( strainSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId )
                );
            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Save process preset
        /// </summary>
        /// <param name="presetIndex"></param>
        /// <param name="processPreset"></param>
        public async Task SaveProcessPresetAsync( int presetIndex, ProcessPreset processPreset )
        {
            // The split halves are written at the same index in each list, but each list is
            // checked against its own count.
            var (accelPreset, strainPreset) = SplitProcessPreset( processPreset );

            var accelerometerAppSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            // An index below the count replaces the preset, and any other index appends. For
            // example, with 3 presets, index 2 overwrites the third, while index 3 or 7 adds a
            // fourth at the end.
            if( presetIndex < accelerometerAppSettings.ProcessPresets.Count ) { accelerometerAppSettings.ProcessPresets[presetIndex] = accelPreset; }
            else { accelerometerAppSettings.ProcessPresets.Add( accelPreset ); }

            var strainSourceAppSettings = this.ConnectedTool.GetStrainSourceAppSettings();
            // If the strain list holds fewer presets than the accelerometer list, this half is
            // appended instead. It can then sit at a different index than its accelerometer
            // partner.
            if( presetIndex < strainSourceAppSettings.ProcessPresets.Count ) { strainSourceAppSettings.ProcessPresets[presetIndex] = strainPreset; }
            else { strainSourceAppSettings.ProcessPresets.Add( strainPreset ); }

            await Task.WhenAll(
                this.ConnectedTool.SaveAccelerometerAppSettingsAsync( accelerometerAppSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId ),
                this.ConnectedTool.SaveStrainSourceAppSettingsAsync( strainSourceAppSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId )
                );
            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Save new process preset collection index and index.
        /// <para>currentPresetIndex maximum value is processPresets.Count - 1</para>
        /// <para>currentPresetIndex minimum value is 0.</para>
        /// </summary>
        /// <param name="processPresets"></param>
        /// <param name="currentPresetIndex"></param>
        public async Task SaveProcessPresetListAsync( IEnumerable<ProcessPreset> processPresets, int? currentPresetIndex = null )
        {
            // Both preset lists are rebuilt from the input, so any stored preset missing from
            // processPresets is dropped from both blobs.
            var accelerometerAppSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            var strainSourceAppSettings = this.ConnectedTool.GetStrainSourceAppSettings();

            var accelerometerPresets = new List<AccelerometerProcessPreset>();
            var strainPresets = new List<StrainProcessPreset>();

            foreach( var processPreset in processPresets )
            {
                var (accelPreset, strainPreset) = SplitProcessPreset( processPreset );
                accelerometerPresets.Add( accelPreset );
                strainPresets.Add( strainPreset );
            }

            if( currentPresetIndex is not null )
            {
                // Clamps the index into the new list. With 4 presets, 9 becomes 3 and -2 becomes
                // 0. For an empty list, Count - 1 gives -1, and the next check raises that to 0.
                if( currentPresetIndex.Value >= accelerometerPresets.Count ) { currentPresetIndex = accelerometerPresets.Count - 1; }
                if( currentPresetIndex < 0 ) { currentPresetIndex = 0; }

                // When no index is passed, the stored ProcessPresetIndex is left as it was, even
                // if the new list is shorter.
                accelerometerAppSettings.ProcessPresetIndex = currentPresetIndex;
            }

            // The new lists replace the old ones wholesale; the existing lists are not edited in
            // place.
            accelerometerAppSettings.ProcessPresets = accelerometerPresets;
            strainSourceAppSettings.ProcessPresets = strainPresets;

            await Task.WhenAll(
                this.ConnectedTool.SaveAccelerometerAppSettingsAsync( accelerometerAppSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId ),
                this.ConnectedTool.SaveStrainSourceAppSettingsAsync( strainSourceAppSettings, this.Backend.FileStorageBasePath, this.Backend.SystemId )
            );

            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Splits one combined preset into an accelerometer part (roughness, vibration and insert
        /// duration fields) and a strain part (load and force maxima). Both parts carry the same
        /// Name, which GetProcessPresets and the remove methods use to pair them again.
        /// </summary>
        private static (AccelerometerProcessPreset accelerometerProcessPreset, StrainProcessPreset strainProcessPreset) SplitProcessPreset( ProcessPreset processPreset )
        {
            var accelPreset = new AccelerometerProcessPreset
            {
                Name = processPreset.Name,
                SurfaceRoughnessDisplayMaximum = processPreset.SurfaceRoughnessDisplayMaximum,
                SurfaceRoughnessDisplayMinimum = processPreset.SurfaceRoughnessDisplayMinimum,
                SurfaceRoughnessFinishing = processPreset.SurfaceRoughnessFinishing,
                SurfaceRoughnessMedium = processPreset.SurfaceRoughnessMedium,
                SurfaceRoughnessRoughing = processPreset.SurfaceRoughnessRoughing,
                VibrationLevelAcceptable = processPreset.VibrationLevelAcceptable,
                VibrationLevelDisplayMaximum = processPreset.VibrationLevelDisplayMaximum,
                VibrationLevelDisplayMinimum = processPreset.VibrationLevelDisplayMinimum,
                VibrationLevelNotAcceptable = processPreset.VibrationLevelNotAcceptable,
                InsertDurationSecondsWarning = processPreset.InsertDurationSecondsWarning,
                InsertDurationSecondsWarningOver = processPreset.InsertDurationSecondsWarningOver
            };

            // ForceDisplayMaximum is rounded to an int with Math.Round's default to-even mode. So
            // 12.5 becomes 12, 13.5 becomes 14, and 12.6 becomes 13.
            var strainPreset = new StrainProcessPreset
            {
                Name = processPreset.Name,
                LoadDisplayMaximum = processPreset.LoadDisplayMaximum,
                ForceDisplayMaximum = (int) Math.Round( processPreset.ForceDisplayMaximum )
            };

            return (accelPreset, strainPreset);
        }

        /// <summary>
        /// Provides a combined list of process presets
        /// </summary>
        public IReadOnlyCollection<ProcessPreset> GetProcessPresets()
        {
            // The combined list follows the accelerometer presets in their order. A strain preset
            // joins one by Name, and strain presets with no matching accelerometer name do not
            // appear.
            var accelerometerAppSettings = this.ConnectedTool.GetAccelerometerAppSettings();
            var accelerometerProcessPresets = accelerometerAppSettings.ProcessPresets;
            var strainSourceAppSettings = this.ConnectedTool.GetStrainSourceAppSettings();
            var strainProcessPresets = strainSourceAppSettings.ProcessPresets;

            var combinedProcessPresetList = new List<ProcessPreset>();

            foreach( var processPreset in accelerometerProcessPresets )
            {
                // With no strain match, LoadDisplayMaximum falls back to 1.0 and
                // ForceDisplayMaximum to MaxForceLimit, which is the information's LoadMaximum.
                // Each of the two lookups scans the strain list separately, and the first match
                // wins.
                combinedProcessPresetList.Add( new ProcessPreset
                {
                    Name = processPreset.Name,
                    SurfaceRoughnessDisplayMaximum = processPreset.SurfaceRoughnessDisplayMaximum,
                    SurfaceRoughnessDisplayMinimum = processPreset.SurfaceRoughnessDisplayMinimum,
                    SurfaceRoughnessFinishing = processPreset.SurfaceRoughnessFinishing,
                    SurfaceRoughnessMedium = processPreset.SurfaceRoughnessMedium,
                    SurfaceRoughnessRoughing = processPreset.SurfaceRoughnessRoughing,
                    VibrationLevelAcceptable = processPreset.VibrationLevelAcceptable,
                    VibrationLevelDisplayMaximum = processPreset.VibrationLevelDisplayMaximum,
                    VibrationLevelDisplayMinimum = processPreset.VibrationLevelDisplayMinimum,
                    VibrationLevelNotAcceptable = processPreset.VibrationLevelNotAcceptable,
                    InsertDurationSecondsWarning = processPreset.InsertDurationSecondsWarning,
                    InsertDurationSecondsWarningOver = processPreset.InsertDurationSecondsWarningOver,
                    LoadDisplayMaximum = strainProcessPresets.Where( ( s ) => s.Name == processPreset.Name ).FirstOrDefault()?.LoadDisplayMaximum ?? 1.0,
                    ForceDisplayMaximum = strainProcessPresets.Where( ( s ) => s.Name == processPreset.Name ).FirstOrDefault()?.ForceDisplayMaximum ?? this.MaxForceLimit
                } );
            }
            // The list and its items are new objects, so editing them does not change the stored
            // settings until one of the save methods is called.
            return combinedProcessPresetList;
        }

        /// <summary>
        /// Save the new current process preset index
        /// </summary>
        /// <param name="currentProcessPresetIndex"></param>
        public async Task SaveCurrentProcessPresetIndexAsync( int currentProcessPresetIndex )
        {
            // With no connected tool, the call returns without saving, logging or refreshing
            // processing.
            if( this.ConnectedTool == null )
            {
                return;
            }
            var settings = this.ConnectedTool.GetAccelerometerAppSettings();
            settings.ProcessPresetIndex = currentProcessPresetIndex;
            // The save result is only written to the log and does not change what happens next.
            // UpdateProcessing runs either way.
            var result = await this.ConnectedTool.SaveAccelerometerAppSettingsAsync( settings, this.Backend.FileStorageBasePath, this.Backend.SystemId );
            if( Log.CheckLogLevel( LogLevel.Information ) ) { Log.Write( LogLevel.Information, "Save currentProcessPresetIndex to {0}, result: {1}", currentProcessPresetIndex, result ); }
            this.StreamingData?.UpdateProcessing();
        }

        /// <summary>
        /// Gets the current process preset index
        /// </summary>
        public int GetCurrentProcessPresetIndex()
        {
            // Without a tool, freshly created default settings are read instead. A null stored
            // index yields 0 through GetValueOrDefault.
            var settings = this.ConnectedTool?.GetAccelerometerAppSettings() ?? DefaultBlobs.CreateDefaultAccelerometerAppSettings();
            return settings.ProcessPresetIndex.GetValueOrDefault();
        }

        /// <summary>
        /// Runs for every in-cut sample, not only for changes. The recorder receives the raw state
        /// each time, while showsInCut limits the start request to the false-to-true transition.
        /// For example, samples true, true, false, true issue StartAutoRecordRequest at the first
        /// and fourth samples only.
        /// </summary>
        private void InCut_OnNext( bool inCut )
        {
            // The scope lock makes whole calls of this handler exclusive, so showsInCut and the
            // in-cut status item are updated together.
            using var scope = this.inCutLockObject.EnterScope();

            this.dataModelRecorderService?.SetInCutState( inCut );

            if( inCut && !this.showsInCut )
            {
                this.activeStatuses.Add( this.InCutStatusItem );
                this.showsInCut = true;

                // Starts recording when the tool is in Cut
                this.dataModelRecorderService?.StartAutoRecordRequest( this );
                // The auto-stop request is stopped right after the start request, so a delayed
                // stop begun at the previous out-of-cut is not left running during the new cut.
                this.dataModelRecorderService?.StopAutoStopRecordingRequest();
            }
            else if( !inCut )
            {
                // A delayed stop is requested only on the true-to-false transition. Repeated false
                // samples skip it but still remove the status and call StopAutoRecordRequest every
                // time.
                if( this.showsInCut )
                {
                    // Starts auto stop recording with delay
                    this.dataModelRecorderService?.StartAutoStopRecordingRequest();
                }

                if( this.activeStatuses.Contains( this.InCutStatusItem ) )
                {
                    this.activeStatuses.Remove( this.InCutStatusItem );
                }
                this.showsInCut = false;
                this.dataModelRecorderService?.StopAutoRecordRequest();
            }

            // The vibration gate follows the raw in-cut value on every sample, so surface-quality
            // processing is open only while in cut.
            if( this.ConnectedTool?.Processing.SurfaceQuality != null ) { this.ConnectedTool.Processing.SurfaceQuality.IsVibrationGateOpen = inCut; }
        }

        /// <summary>
        /// Update the tool's status if temperatures are reaching critical state (UI Status)
        /// </summary>
        private void TemperatureWarning_OnNext( WarningState warningState )
        {
            // Warning and Critical reuse one notification object and change only its title and CSS
            // class, so it is listed at most once. Any other state clears the attention level and
            // removes the notification.
            switch( warningState )
            {
                case WarningState.Warning:
                {
                    this.TemperatureStatusItem.Attention = WarningStatus.Warning;
                    this._temperatureWarningNotification.Title = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH;
                    this._temperatureWarningNotification.IconCss = "text-warning";

                    // The Contains check prevents a second copy when Warning repeats or when the
                    // state moves from Critical back to Warning.
                    if( !TemperatureStatusItem.Notifications.Contains( this._temperatureWarningNotification ) ) { this.TemperatureStatusItem.NotificationsAdd( this._temperatureWarningNotification ); }
                    break;
                }
                case WarningState.Critical:
                {
                    this.TemperatureStatusItem.Attention = WarningStatus.Danger;
                    this._temperatureWarningNotification.Title = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_OVER;
                    this._temperatureWarningNotification.IconCss = "text-danger";

                    if( !TemperatureStatusItem.Notifications.Contains( this._temperatureWarningNotification ) ) { this.TemperatureStatusItem.NotificationsAdd( this._temperatureWarningNotification ); }
                    break;
                }
                default:
                {
                    this.TemperatureStatusItem.Attention = WarningStatus.None;
                    if( TemperatureStatusItem.Notifications.Contains( this._temperatureWarningNotification ) ) { this.TemperatureStatusItem.NotificationsRemove( this._temperatureWarningNotification ); }
                    break;
                }
            }
        }

        /// <summary>
        /// Updates the temperature Status Icon and Description.
        /// </summary>
        /// <param name="temperature"></param>
        void Temperature_OnNext( double temperature )
        {
            // Compute icon index from temperature.
            var (minTemperature, maxTemperature) = (50, 70); // Upper and lower bounds of slope. An increase from x to x + 1 pxl width in icon.
            var deadzoneRange = 1; // Deadzone in celsius between different states to avoid jittering.

            // The icon uses three steps (50, 75, 100) with a deadzone of 1 around the bounds 50
            // and 70, applied to the raw input value before UI conversion. From 75, the icon goes
            // to 100 above 71 and to 50 below 49. From 100, it goes to 50 below 49 or to 75 below
            // 69. From 50, it goes to 100 above 71 or to 75 above 51. For example, readings 70,
            // 72, 70 and 68 give 75, 100, 100 and 75.
            if( this.temperatureIcon == 100 )
            {
                if( temperature < minTemperature - deadzoneRange ) this.temperatureIcon = 50;
                else if( temperature < maxTemperature - deadzoneRange ) this.temperatureIcon = 75;
            }
            else if( this.temperatureIcon == 75 )
            {
                if( temperature > maxTemperature + deadzoneRange ) this.temperatureIcon = 100;
                else if( temperature < minTemperature - deadzoneRange ) this.temperatureIcon = 50;
            }
            else if( this.temperatureIcon == 50 )
            {
                if( temperature > maxTemperature + deadzoneRange ) this.temperatureIcon = 100;
                else if( temperature > minTemperature + deadzoneRange ) this.temperatureIcon = 75;
            }

            // The icon name is built from the current step, for example temperature_100. The icon
            // always changes one sample after the threshold is crossed, with no further delay.
            this.TemperatureStatusItem.IconName = $"temperature_{this.temperatureIcon}";

            // Only the displayed number and unit are converted to the UI temperature unit. The
            // icon thresholds above keep working on the raw value.
            var uiTemperature = UnitHelper.GetUITemperature( temperature );
            // Index 0 is the description added in the constructor, so that order must be kept.
            this.TemperatureStatusItem.Descriptions.ElementAt( 0 ).Number = uiTemperature;
            this.TemperatureStatusItem.Descriptions.ElementAt( 0 ).Unit = UnitHelper.TemperatureUnitKey;
        }

        /// <summary>
        /// Updates the Battery Charge Status and battery icon.
        /// </summary>
        /// <param name="batteryPercentage"></param>
        void BatteryPercentage_OnNext( double batteryPercentage )
        {
            // The message, which includes the external-power output, is built only when verbose
            // logging is on.
            if( Log.CheckLogLevel( LogLevel.Verbose ) ) { Log.Write( LogLevel.Verbose, $"{nameof( BatteryPercentage_OnNext )}: {batteryPercentage}, ExternalPower: {StreamingData.ExternalPowerConnected.Output}" ); }

            var energyCapacity = 7;     //number of bars on battery icon
            // Maps 0–100 % onto 0–7 bars and rounds to even. For example, 50 % gives 3.5 bars,
            // which rounds to 4; 7 % gives 0.49, which becomes battery_0_bar; 95 % gives 6.65,
            // which rounds to 7.
            var iconBatteryIndex = (int) Math.Round( NumberOperations.Map( batteryPercentage, 0, 100, 0.0, energyCapacity ) );
            var batteryIconName = $"battery_{iconBatteryIndex}_bar";
            // Only a result of 7 or more takes this branch. That means anything just above 92.86
            // %, because exactly 6.5 bars rounds to even, giving 6.
            if( iconBatteryIndex > 6 ) batteryIconName = "battery_full";

            // The percentage and icon of the description are updated before the external-power
            // check, so the stored values stay current even while on external power.
            this.BatteryPercentageStatusDescription.Number = batteryPercentage;
            this.BatteryPercentageStatusDescription.IconName = batteryIconName;

            // If external power connected, early return and set Description.
            if( StreamingData?.ExternalPowerConnected?.Output ?? false )
            {
                var isBatteryConnected = StreamingData.BatteryConnected.Output;
                // On external power, every low-battery state is cleared. The attention level is
                // reset, the status notification removed and an open critical pop-up closed.
                // Clearing the flag lets the pop-up appear again after falling back to battery.
                this.PowerStatusItem.Attention = WarningStatus.None;
                if( this.PowerStatusItem.Notifications.Contains( this._lowBatteryStatus ) ) { this.PowerStatusItem.NotificationsRemove( this._lowBatteryStatus ); }

                if( this.batteryCriticalNotification != null )
                {
                    this.Backend.Notification.CloseNotification( this, this.batteryCriticalNotification );
                    this.batteryCriticalNotification = null;
                }
                this.isBatteryCriticalNotified = false;

                return;
            }

            // This line comes after the early return, so while on external power the item keeps
            // the power icon set by ExternalPowerConnected_OnNext.
            this.PowerStatusItem.IconName = batteryIconName;

            int thresholdWarning = 15;
            int thresholdAlert = 6;
            var tolerance = 1;
            // Below 6 % is critical and below 15 % is a warning. The tolerance of 1 adds
            // hysteresis when recovering: from Danger, readings below 7 stay Danger, and from
            // Warning, readings below 16 stay Warning. For example, 5, 6.5, 7 and 15.5 give
            // Danger, Danger, Warning, Warning, and a later 16 clears it.
            if( batteryPercentage < thresholdAlert )
            {
                this.PowerStatusItem.Attention = WarningStatus.Danger;

                // Setup Notification and add.
                this._lowBatteryStatus.Title = SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL;
                this._lowBatteryStatus.IconCss = "text-danger";

                if( !this.PowerStatusItem.Notifications.Contains( this._lowBatteryStatus ) ) { this.PowerStatusItem.NotificationsAdd( this._lowBatteryStatus ); }

                // The pop-up is sent once per critical episode. The flag is cleared by recovery to
                // warning or above, by external power and by initialization. The pop-up itself is
                // closed only in the external-power branch.
                if( !this.isBatteryCriticalNotified )
                {
                    this.batteryCriticalNotification = Backend.Notification.Notify( this, SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL, SilentToolsKeyPhrase.Battery_CriticallyLowMessage );
                    this.isBatteryCriticalNotified = true;
                }
            }
            else if( batteryPercentage < thresholdWarning )
            {
                // Returning early keeps the Danger title and the flag unchanged, so readings
                // between 6 and 7 neither downgrade the state nor allow a second pop-up.
                if( this.PowerStatusItem.Attention == WarningStatus.Danger && batteryPercentage < thresholdAlert + tolerance ) { return; }
                this.PowerStatusItem.Attention = WarningStatus.Warning;

                // Setup Notification and add.
                this._lowBatteryStatus.Title = SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW;
                this._lowBatteryStatus.IconCss = "text-warning";

                if( !this.PowerStatusItem.Notifications.Contains( this._lowBatteryStatus ) ) { this.PowerStatusItem.NotificationsAdd( this._lowBatteryStatus ); }

                // Clearing the flag here means dropping below 6 % again later sends a new pop-up.
                this.isBatteryCriticalNotified = false;
            }
            else
            {
                // Coming from Warning, readings from 15 up to below 16 return without change,
                // which avoids flicker around the warning threshold.
                if( this.PowerStatusItem.Attention == WarningStatus.Warning && batteryPercentage < thresholdWarning + tolerance ) { return; }

                this.PowerStatusItem.Attention = WarningStatus.None;
                if( this.PowerStatusItem.Notifications.Contains( this._lowBatteryStatus ) ) { this.PowerStatusItem.NotificationsRemove( this._lowBatteryStatus ); }

                this.isBatteryCriticalNotified = false;
            }
        }

        /// <summary>
        /// Updates the Power Connection Status and Power icon.
        /// </summary>
        /// <param name="isConnected"></param>
        void ExternalPowerConnected_OnNext( bool isConnected )
        {
            // Swaps the descriptions on the power item. External power replaces the percentage and
            // time-remaining descriptions with a single external-power description at index 0.
            // Battery power restores them at indices 0 and 1. The Contains checks stop repeated
            // identical values from inserting duplicates.
            if( isConnected )
            {
                this.PowerStatusItem.DescriptionsRemove( this.BatteryPercentageStatusDescription );
                this.PowerStatusItem.DescriptionsRemove( this.BatteryTimeRemainingEmptyStatusDescription );
                if( !this.PowerStatusItem.Descriptions.Contains( this.ExternalPowerConnectedStatusDescription ) ) { this.PowerStatusItem.DescriptionsInsert( 0, this.ExternalPowerConnectedStatusDescription ); }
                this.PowerStatusItem.IconName = "power";
            }
            else
            {
                this.PowerStatusItem.DescriptionsRemove( this.ExternalPowerConnectedStatusDescription );
                if( !this.PowerStatusItem.Descriptions.Contains( this.BatteryPercentageStatusDescription ) ) { this.PowerStatusItem.DescriptionsInsert( 0, this.BatteryPercentageStatusDescription ); }
                if( !this.PowerStatusItem.Descriptions.Contains( this.BatteryTimeRemainingEmptyStatusDescription ) ) { this.PowerStatusItem.DescriptionsInsert( 1, this.BatteryTimeRemainingEmptyStatusDescription ); }
                // The icon stays battery_unknown until the next BatteryPercentage_OnNext on
                // battery power sets the bar icon.
                this.PowerStatusItem.IconName = "battery_unknown";
            }
        }

        /// <summary>
        /// Updates the Battery Charge Status
        /// </summary>
        /// <param name="isCharging"></param>
        void BatteryCharging_OnNext( bool isCharging )
        {
            if( isCharging )
            {
                // The charging description is appended after the others and added only once while
                // charging stays true.
                if( !this.PowerStatusItem.Descriptions.Contains( this.BatteryChargingStatusDescription ) ) { this.PowerStatusItem.DescriptionsAdd( BatteryChargingStatusDescription ); }
            }
            else
            {
                this.PowerStatusItem.DescriptionsRemove( this.BatteryChargingStatusDescription );
            }
        }

        /// <summary>
        /// Updates the Battery Remaining Time Status
        /// </summary>
        /// <param name="timeRemainingEmpty"></param>
        void BatteryTimeRemainingEmpty_OnNext( TimeSpan timeRemainingEmpty )
        {
            // Returns without change before initialization or after disconnect, when there is no
            // streaming data to read the percentage from.
            if( this.StreamingData == null )
            {
                return;
            }

            // The percentage is read from the current output of the streaming data, not passed in
            // with the event, so it may come from a slightly different moment than the time value.
            var batteryTimeRemainingString = GetBatteryTimeRemainingString( this.StreamingData.BatteryPercentage.Output, timeRemainingEmpty );
            this.BatteryTimeRemainingEmptyStatusDescription.Message = batteryTimeRemainingString;
        }

        /// <summary>
        /// Get the time remaining string
        /// </summary>
        /// <param name="batteryPercentage"></param>
        /// <param name="timeRemaining"></param>
        /// <returns></returns>
        private static StatusMessage GetBatteryTimeRemainingString( double batteryPercentage, TimeSpan timeRemaining )
        {
            // Percentage wins over time: at 100 % or more the text reads full, and at 0 % or less
            // it reads empty, whatever the time value is.
            if( batteryPercentage >= 100 ) { return new StatusMessage( SilentToolsKeyPhrase.Battery_Full ); }
            if( batteryPercentage <= 0 ) { return new StatusMessage( SilentToolsKeyPhrase.Battery_Empty ); }

            // A zero time is treated as not yet known and falls through to the calculating
            // message.
            if( !Equals( timeRemaining, TimeSpan.Zero ) )
            {
                // Above 10 h, a capped text is shown. Above 1 h, the hours and the minutes floored
                // to tens are shown, so 2 h 37 min gives the arguments 2 and 30. Otherwise only
                // the minutes are shown, so 45 min gives 45.
                if( timeRemaining.TotalHours > 10 ) { return new StatusMessage( "10{0}+", SilentToolsKeyPhrase.Time_Hour_Short ); }
                if( timeRemaining.TotalHours > 1 ) { return new StatusMessage( "{0} {1} {2} {3}", timeRemaining.Hours, SilentToolsKeyPhrase.Time_Hour_Short, Math.Floor( timeRemaining.Minutes / 10.0 ) * 10.0, SilentToolsKeyPhrase.Time_Minute_Short ); }
                return new StatusMessage( "{0} {1}", timeRemaining.Minutes, SilentToolsKeyPhrase.Time_Minute_Short );
            }

            return new StatusMessage( SilentToolsKeyPhrase.Battery_Calculating );
        }

        /// <summary>
        /// Sets up the message, number format and unit of the battery percentage description.
        /// </summary>
        private void SetUpBatteryPercentStatus( double batteryPercent )
        {
            // Runs once, for the first battery sample, through Take(1) in SubscribeData. F0 shows
            // the number as a whole percent, so 42.7 is displayed as 43 with the % unit.
            this.BatteryPercentageStatusDescription.Message = new StatusMessage( string.Empty );
            this.BatteryPercentageStatusDescription.NumberFormat = "F0";
            this.BatteryPercentageStatusDescription.Unit = "%";
        }

        private void SubscribeData()
        {
            // Requires StreamingData, which InitializeImplementationAsync sets. OnStateChanged
            // calls this on entering Ready, and without streaming data it only logs and returns.
            if( StreamingData == null )
            {
                if( Log.CheckLogLevel( LogLevel.Information ) ) { Log.Write( LogLevel.Information, "Cannot subscribe data as streaming data is null!" ); }

                return;
            }

            // All data subscriptions share this token, so cancelling it when leaving Ready ends
            // them together. RecordingChangedAsync also links its own token to it.
            this.SubscriptionTokenSource = new CancellationTokenSource();
            CancellationToken subscriptionToken = this.SubscriptionTokenSource.Token;

            // InCut is subscribed twice. The raw stream drives statuses and recording requests on
            // every sample, while the DistinctUntilChanged copy sees only changes and feeds the
            // point-of-interest debounce.
            this.StreamingData.InCut.Subscribe( InCut_OnNext, subscriptionToken );
            this.StreamingData.InCut.DistinctUntilChanged().Subscribe( InCut_OnNextDistinct, subscriptionToken );
            this.StreamingData.Temperature.Subscribe( this.Temperature_OnNext, subscriptionToken );
            this.StreamingData.TemperatureWarning.Subscribe( this.TemperatureWarning_OnNext, subscriptionToken );

            // The process status is delayed by the pre-recording buffer length.
            // DelayedStatus_OnNext keeps only the latest delayed value, which is the status active
            // one buffer length ago; a new recording starts with that status.
            if( this.StreamingData is SilentToolsStreamingData silentToolsStreamingData ) { silentToolsStreamingData.ProcessStatusHandler.RecordingSource.Delay( this.PreRecordingBufferLength ).Subscribe( this.DelayedStatus_OnNext, subscriptionToken ); }

            // Battery handlers are attached only for battery-powered tools, matching the inputs
            // that initialization wires up.
            if( this.ConnectedTool?.Processing.Power?.IsBatterySource == true )
            {
                // Take(1) completes after the first sample, so this subscription ends by itself
                // without the shared token.
                this.StreamingData.BatteryPercentage.Take( 1 ).Subscribe( this.SetUpBatteryPercentStatus );
                // isConnected through property since it needs to be called before Subscribe

                this.ExternalPowerConnected_OnNext( this.StreamingData.ExternalPowerConnected.Output );
                // The percentage handler is attached before the power handler, so a new battery
                // sample already sees the descriptions set up by the direct call above.
                this.StreamingData.BatteryPercentage.Subscribe( this.BatteryPercentage_OnNext, subscriptionToken );
                this.StreamingData.BatteryCharging.Subscribe( this.BatteryCharging_OnNext, subscriptionToken );
                this.StreamingData.ExternalPowerConnected.Subscribe( this.ExternalPowerConnected_OnNext, subscriptionToken );
                this.StreamingData.BatteryTimeRemainingEmpty.Subscribe( this.BatteryTimeRemainingEmpty_OnNext, subscriptionToken );
            }

            // The recorder is read from the backend each time the data is subscribed. If it is
            // null, recording-state changes are not handled at all.
            this.dataModelRecorderService = this.Backend.DataModelRecorder;
            // Select with FromAsync and Concat runs RecordingChangedAsync for one state change at
            // a time. A stop, which waits for the in-cut timer, therefore finishes before the next
            // start is handled.
            this.dataModelRecorderService?.IsRecordingObservable
                .Select( ( isRecording ) => Observable.FromAsync( async () => {
                    await RecordingChangedAsync( isRecording );
                }
                ) )
                .Concat()
                .Subscribe( subscriptionToken );
        }

        /// <summary>
        /// The replay buffer to add a POI a bit later than the actual in cut, so data from before the in cut status is included.
        /// </summary>
        private readonly ReplaySubject<(DateTime Time, bool InCut)> inCutReplay;

        /// <summary>
        /// Debounce timer that delays adding the in cut POI.
        /// </summary>
        System.Threading.Timer? inCutAddPoiTimer = null;

        /// <summary>
        /// Starts as Ready, stamped at construction, so a recording that begins before any delayed
        /// status arrives still gets an initial status point of interest.
        /// </summary>
        private (DateTime Time, IEnumerable<Guid> ProcessStatus) lastActiveProcessStatusFromBeforeBuffer = (DateTime.UtcNow, [new Guid( StatusPointOfInterestGuids.Ready )]);

        /// <summary>
        /// Each delayed value overwrites the previous one, and no history is kept.
        /// </summary>
        private void DelayedStatus_OnNext( (DateTime TimeStamp, IEnumerable<Guid> Status) processStatus ) => lastActiveProcessStatusFromBeforeBuffer = processStatus;

        /// <summary>
        /// Turns a replayed in-cut change into an in-cut or out-of-cut point of interest. Its
        /// storage time is the moment the distinct change arrived, relative to the global reference
        /// time, not the moment the debounce fired.
        /// </summary>
        private void AddInCutPoi( (DateTime TimeStamp, bool InCut) tuple )
        {
            var poi = new PointOfInterest
            {
                Source = PointOfInterestSource.DetectedAutomaticallyLive,
                TypeId = Guid.Parse( tuple.InCut ? ToolingPointOfInterestGuids.InCutGuid : ToolingPointOfInterestGuids.OutOfCutGuid ),
                StorageTimestamp = tuple.TimeStamp - RecordingSource.GlobalReferenceTime
            };
            this.dataModelRecorderService?.AddPointOfInterest( poi );
        }

        /// <summary>
        /// Debounces by pairing. The first change starts a one-shot 2 s timer carrying the change
        /// time and value. A second change before it fires disposes the timer, and neither change
        /// produces a point. So true, false, true within 2 s adds only the last true, while a lone
        /// true adds one point 2 s later with its original timestamp.
        /// </summary>
        private void InCut_OnNextDistinct( bool isInCut )
        {
            if( this.inCutAddPoiTimer == null ) { this.inCutAddPoiTimer = new System.Threading.Timer( this.InCutAddPoiTimerCallback, (DateTime.UtcNow, isInCut), SilentToolsRepresentation.inCutDebounceTime, Timeout.InfiniteTimeSpan ); }
            else
            {
                this.inCutAddPoiTimer?.Dispose();
                // Clearing the field means the next change starts a fresh timer instead of being
                // treated as a cancel.
                this.inCutAddPoiTimer = null;
            }
        }

        private void InCutAddPoiTimerCallback( object? state )
        {
            // The state is the tuple given when the timer was created. It is pushed into the
            // replay subject whether or not a recording is running; it only becomes a point when a
            // recording subscriber exists or subscribes within the window.
            if( state != null ) { this.inCutReplay.OnNext( ((DateTime Time, bool InCut)) state ); }
            // The timer clears itself after firing. A null field ends the wait loop in
            // RecordingChangedAsync and lets the next change start a new timer.
            this.inCutAddPoiTimer?.Dispose();
            this.inCutAddPoiTimer = null;
        }

        private async Task RecordingChangedAsync( bool isRecording )
        {
            // Nothing happens unless the streaming data is the SilentTools type, because only that
            // type offers the process-status source.
            if( this.StreamingData is SilentToolsStreamingData silentToolsStreamingData )
            {
                // A start is ignored when the data subscriptions are not active. Before
                // subscribing, any earlier recording-only subscriptions are cancelled and disposed
                // so they are not doubled.
                if( isRecording && this.SubscriptionTokenSource != null )
                {
                    this.recordingSubscriptionTokenSource?.Cancel();
                    this.recordingSubscriptionTokenSource?.Dispose();
                    // The token is linked to the shared subscription token, so cancelling the data
                    // subscriptions when leaving Ready also ends these recording-only
                    // subscriptions.
                    this.recordingSubscriptionTokenSource = CancellationTokenSource.CreateLinkedTokenSource( this.SubscriptionTokenSource.Token );

                    // Only changed process statuses are forwarded, and the first one is the
                    // delayed status from before the recording started.
                    silentToolsStreamingData.ProcessStatusHandler.RecordingSource
                        .DistinctUntilChanged( new GuidEnumerableEqualityComparer() )
                        .StartWith( this.lastActiveProcessStatusFromBeforeBuffer ) // When starting to record, start with the correct status, and not with the first status we collected without record.
                        .Subscribe( this.ProcessStatus_OnNext, this.recordingSubscriptionTokenSource.Token ); // Subscribe to recording before adding the process status

                    // Subscribing to the replay subject immediately delivers the in-cut changes
                    // still in its window. Cut transitions from just before the start therefore
                    // also become points in the recording.
                    this.inCutReplay.Subscribe( this.AddInCutPoi, this.recordingSubscriptionTokenSource.Token );
                }
                else
                {
                    // On stop, a pending debounce timer is fired at once, so its change still
                    // reaches the replay subject while AddInCutPoi is subscribed. The loop then
                    // polls every 50 ms until the callback has cleared the field.
                    if( this.inCutAddPoiTimer is not null ) { this.inCutAddPoiTimer.Change( 0, Timeout.Infinite ); }

                    while( this.inCutAddPoiTimer is not null )
                    {
                        await Task.Delay( 50 );
                    }

                    // Recording-only subscriptions end only after the pending in-cut change has
                    // been delivered. Setting the field to null makes the next start skip its
                    // cancel.
                    this.recordingSubscriptionTokenSource?.Cancel();
                    this.recordingSubscriptionTokenSource?.Dispose();
                    this.recordingSubscriptionTokenSource = null;
                }
            }
        }

        private void ProcessStatus_OnNext( (DateTime TimeStamp, IEnumerable<Guid> Guids) statusGuid )
        {
            // Each Guid in the status set becomes its own point of interest, and all of them share
            // the status timestamp.
            foreach( var guidString in statusGuid.Guids )
            {
                var poi = new PointOfInterest
                {
                    Source = PointOfInterestSource.ProcessStatus,
                    TypeId = guidString,
                    StorageTimestamp = statusGuid.TimeStamp - RecordingSource.GlobalReferenceTime
                };
                this.dataModelRecorderService.AddProcessStatus( poi );
            }
        }
        #region ToolRepresentation

        /// <summary>
        /// The initialize implementation.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
        /// <returns>A <see cref="Task{TResult}"/> representing the async operation.</returns>
        protected override async Task<ToolRepresentationState> InitializeImplementationAsync( CancellationToken cancellationToken )
        {
            // Wires each available processing block's outputs into the matching streaming-data
            // inputs and sets the matching availability flags in setup data. A block that is null
            // is skipped and its inputs stay unset.
            var commonAppSettings = this.ConnectedTool.GetCommonAppSettings();
            var accelerometerAppSettings = this.ConnectedTool.GetAccelerometerAppSettings();

            var streamingData = new SilentToolsStreamingData( this.ConnectedTool );
            var setupData = new SilentToolsSetupData();

            if( this.ConnectedTool.Processing.ToolLevelAngle != null )
            {
                streamingData.AngleInternal.Input = this.ConnectedTool.Processing.ToolLevelAngle.OutputAngle;
                streamingData.AngleValidInternal.Input = this.ConnectedTool.Processing.ToolLevelAngle.OutputAngleValid;
            }

            // Load availability also enables deflection. Deflection is assumed to be set whenever
            // Load is; otherwise this access throws NullReferenceException.
            if( this.ConnectedTool.Processing.Load != null )
            {
                setupData.IsLoadAvailable = true;
                streamingData.LoadInternal.Input = this.ConnectedTool.Processing.Load.OutputLoad;
                streamingData.ForceXInternal.Input = this.ConnectedTool.Processing.Load.OutputForceX;
                streamingData.ForceYInternal.Input = this.ConnectedTool.Processing.Load.OutputForceY;

                setupData.IsDeflectionAvailable = true;
                streamingData.DeflectionInternal.Input = this.ConnectedTool.Processing.Deflection!.OutputDeflection;
            }

            if( this.ConnectedTool.Processing.Temperature != null )
            {
                setupData.IsTemperatureAvailable = true;
                streamingData.TemperatureInternal.Input = this.ConnectedTool.Processing.Temperature.OutputTemperature;
            }

            if( this.ConnectedTool.Processing.SurfaceQuality != null )
            {
                setupData.IsSurfaceQualityAvailable = true;
                streamingData.SurfaceFinishInternal.Input = this.ConnectedTool.Processing.SurfaceQuality.OutputSurfaceFinish;
                streamingData.VibrationInternal.Input = this.ConnectedTool.Processing.SurfaceQuality.OutputVibration;
            }

            if( this.ConnectedTool.Processing.InCut != null )
            {
                streamingData.InCutCertaintyInternal.Input = this.ConnectedTool.Processing.InCut.OutputInCutCertainty;
                streamingData.InCutInternal.Input = this.ConnectedTool.Processing.InCut.OutputInCut;
                // Setup data starts with the sensitivity currently held by the in-cut processing.
                // SaveCutDetectionSensitivityAsync later changes both.
                setupData.CutDetectionSensitivity = this.ConnectedTool.Processing.InCut.InCutSensitivity;
            }

            // Battery inputs are wired only for battery sources, which is the same condition
            // SubscribeData and OnStateChanged check.
            if( this.ConnectedTool.Processing.Power != null && this.ConnectedTool.Processing.Power.IsBatterySource )
            {
                streamingData.ExternalPowerConnectedInternal.Input = this.ConnectedTool.Processing.Power.ExternalPowerConnected;
                streamingData.BatteryConnectedInternal.Input = this.ConnectedTool.Processing.Power.BatteryConnected;
                streamingData.BatteryPercentageInternal.Input = this.ConnectedTool.Processing.Power.BatteryPercentage;
                streamingData.BatteryChargingInternal.Input = this.ConnectedTool.Processing.Power.BatteryCharging;
                streamingData.BatteryTimeRemainingEmptyInternal.Input = this.ConnectedTool.Processing.Power.BatteryTimeRemainingEmpty;
            }

            this.StreamingData = streamingData;

            // The fallbacks differ: a missing temperature maximum gives 75 in setup data but 0 in
            // the stored information. A missing LoadMaximum becomes 0, which is also
            // MaxForceLimit, the force fallback in GetProcessPresets.
            setupData.TemperatureMaximum = commonAppSettings.TemperatureMaximum ?? 75;
            this.Information.TemperatureMaximum = commonAppSettings.TemperatureMaximum ?? 0;
            this.Information.CoolantPressureMaximum = commonAppSettings.CoolantPressureMaximum ?? 0;
            this.Information.LoadMaximum = commonAppSettings.LoadMaximum ?? 0;

            // Partitions and the preset name are set only when the settings exist and a current
            // preset is found. Otherwise setup data keeps whatever defaults it has.
            if( accelerometerAppSettings is not null )
            {
                (setupData as ISetupData)?.SetTargetAngle( accelerometerAppSettings.TargetAngle ?? 0 );

                if( accelerometerAppSettings.TryGetCurrentProcessPreset( out var processPreset ) )
                {
                    // The three roughness ranges share their edges: finishing runs from the
                    // display minimum to the finishing threshold, medium from finishing to medium,
                    // and roughing from medium to roughing. For example, 0, 1.6, 3.2 and 6.3 give
                    // 0–1.6, 1.6–3.2 and 3.2–6.3.
                    setupData.SurfaceFinishPartitions = new List<Partition>
                    {
                        new()
                        {
                            Index = 1,
                            Id = "Surface_Finishing",
                            Start = processPreset.SurfaceRoughnessDisplayMinimum,
                            End = processPreset.SurfaceRoughnessFinishing
                        },
                        new()
                        {
                            Index = 2,
                            Id = "Surface_Medium",
                            Start = processPreset.SurfaceRoughnessFinishing,
                            End = processPreset.SurfaceRoughnessMedium
                        },
                        new()
                        {
                            Index = 3,
                            Id = "Surface_Roughing",
                            Start = processPreset.SurfaceRoughnessMedium,
                            End = processPreset.SurfaceRoughnessRoughing
                        }
                    };

                    // The two vibration ranges are built the same way: acceptable runs from the
                    // display minimum to the acceptable level, and not-acceptable from there to
                    // the not-acceptable level.
                    setupData.VibrationPartitions = new List<Partition>
                    {
                        new()
                        {
                            Index = 1,
                            Id = "Surface_Acceptable",
                            Start = processPreset.VibrationLevelDisplayMinimum,
                            End = processPreset.VibrationLevelAcceptable
                        },
                        new()
                        {
                            Index = 2,
                            Id = "Surface_NotAcceptable",
                            Start = processPreset.VibrationLevelAcceptable,
                            End = processPreset.VibrationLevelNotAcceptable
                        }
                    };
                    setupData.CurrentProcessPresetName = processPreset.Name;
                }
            }

            this.SetupData = setupData;

            // Each key and value pair becomes one firmware entry. ToList evaluates the lazy Select
            // once, so the stored list does not change if the source changes later.
            var firmwareVersions = this.ConnectedTool.GetFirmwareVersions().Select( f => new FirmwareInformation { Id = f.Key, Version = f.Value } );
            this.Information.FirmwareVersions = firmwareVersions.ToList();

            // The stream is started before the sensor-missing handler is attached.
            // PreDisconnectAsync detaches the handler before stopping the stream.
            await this.ConnectedTool.StartStreamAsync( cancellationToken );

            // Both notification flags are cleared on each initialization, so a reconnected tool
            // can raise its pop-ups again.
            this.isBatteryCriticalNotified = false;
            this._isSensorMissingNotified = false;
            this.ConnectedTool.SensorMissing += this.HandleSensorMissing;

            // Every tool gets the two base features. Load availability adds the load live view and
            // deflection calibration.
            this.Features =
            [
                AppFeature.LiveViewBase,
                AppFeature.ToolSetupPage
            ];

            if( setupData.IsLoadAvailable )
            {
                this.Features.Add( AppFeature.LiveViewLoad );
                this.Features.Add( AppFeature.DeflectionCalibration );
            }

            // Ready is the only value returned. Failures in the awaited calls propagate as
            // exceptions instead of producing another state.
            return ToolRepresentationState.Ready;
        }

        /// <summary>
        /// Because this method is async void, the caller does not wait for it. When leaving Ready,
        /// the caller returns while the stop and its timer wait may still be running.
        /// </summary>
        protected override async void OnStateChanged( ValueChangedEventArgs<ToolRepresentationState> e )
        {
            base.OnStateChanged( e );

            if( e.NewValue == ToolRepresentationState.Ready )
            {
                // The power item is shown only for battery sources. The temperature item is shown
                // for every tool, even without temperature processing.
                if( this.ConnectedTool.Processing.Power?.IsBatterySource == true ) { this.activeStatuses.Add( this.PowerStatusItem ); }

                this.activeStatuses.Add( this.TemperatureStatusItem );

                this.SubscribeData();
                // SubscribeData runs after the items are added, so the first handler calls update
                // items that are already listed. The availability timer is stopped only in
                // PreDisconnectAsync.
                this.StartSystemAvailabilityTimer();
            }
            else if( e.OldValue == ToolRepresentationState.Ready )
            {
                // Recording-only subscriptions are stopped first, which flushes a pending in-cut
                // timer. Only then are the statuses removed and the shared token cancelled.
                await RecordingChangedAsync( false );
                this.RemoveStatuses();

                // Resetting the flag means the first in-cut sample after the tool is Ready again
                // issues a new start request.
                this.showsInCut = false;

                this.SubscriptionTokenSource?.Cancel();
                this.SubscriptionTokenSource?.Dispose();
                this.SubscriptionTokenSource = null;
            }
        }

        /// <summary>
        /// Removes the three items this class adds on Ready. The sensor warning item is handled
        /// only by HandleSensorMissing.
        /// </summary>
        private void RemoveStatuses()
        {
            this.activeStatuses.Remove( this.PowerStatusItem );
            this.activeStatuses.Remove( this.TemperatureStatusItem );
            this.activeStatuses.Remove( this.InCutStatusItem );
        }

        #region SystemUnavailable

        private Timer _systemAvailabilityTimer;

        private void StartSystemAvailabilityTimer()
        {
            this._systemAvailabilityTimer?.Dispose();
            // The first check runs after 3 s and then every 1 s. Any previous timer is disposed
            // first, so repeated Ready transitions do not start a second timer.
            this._systemAvailabilityTimer = new Timer( this.SystemAvailabilityTimerCallback, null, TimeSpan.FromSeconds( 3.0 ), TimeSpan.FromSeconds( 1.0 ) );
        }

        private void SystemAvailabilityTimerCallback( object? state )
        {
            this.DoSystemUnavailableCheck();
        }

        private void DoSystemUnavailableCheck()
        {
            var isSystemUnavailable = this.CheckSystemUnavailability();
            // A value is pushed only when it differs from the current output, so subscribers see
            // changes and not a value every second.
            if( isSystemUnavailable != this.IsSystemUnavailable.Output ) { IsSystemUnavailableSource.AddData( isSystemUnavailable ); }
        }

        /// <summary>
        /// Check if system is unavailable
        /// </summary>
        /// <returns></returns>
        private bool CheckSystemUnavailability()
        {
            // The checks run in order. A Disconnecting state reports available before anything
            // else is checked. After that, a lost connection, a state other than Ready, or a tool
            // that is not streaming each report unavailable.
            if( this.State == ToolRepresentationState.Disconnecting ) { return false; }

            if( this.DeviceState == Common.Communication.ConnectionState.Disconnected )
            {
                if( Log.CheckLogLevel( LogLevel.Information ) ) { Log.Write( LogLevel.Information, $"System unavailable. Connection lost. State: {this.State}, Tool name: {this.Name}" ); }

                return true;
            }

            if( this.State != ToolRepresentationState.Ready )
            {
                if( Log.CheckLogLevel( LogLevel.Information ) ) { Log.Write( LogLevel.Information, $"System unavailable. State: {this.State}, Tool name: {this.Name}" ); }

                return true;
            }

            // A null tool gives null here, which is not equal to false, so a missing tool alone
            // does not count as unavailable.
            if( this.ConnectedTool?.IsStreaming == false )
            {
                if( Log.CheckLogLevel( LogLevel.Information ) ) { Log.Write( LogLevel.Information, $"System unavailable. Tool is not streaming. Tool name: {this.Name}" ); }

                return true;
            }

            return false;
        }

        private void StopSystemAvailabilityTimer()
        {
            this._systemAvailabilityTimer?.Dispose();
            this._systemAvailabilityTimer = null;
        }

        #endregion SystemUnavailable

        /// <summary>
        /// The CreateTool.
        /// </summary>
        /// <returns>The <see cref="ITool"/>.</returns>
        protected internal override SilentToolsPlusTool CreateTool()
        {
            // Only devices that expose input and output streams get a tool. Any other device
            // yields null.
            if( this.Device is IStreamConnectableDevice connectableStreamDevice ) { return new SilentToolsPlusTool( connectableStreamDevice.InputStream, connectableStreamDevice.OutputStream ); }

            return null;
        }

        /// <summary>
        /// Cleanups Streaming and Setup Data in Connection.
        /// </summary>
        protected override void DisconnectCleanup()
        {
            // Streaming data is disposed and both references cleared, so the null checks in other
            // methods treat the tool as not initialized.
            this.StreamingData?.Dispose();
            this.StreamingData = null;
            this.SetupData = null;
        }

        /// <summary>
        /// The PreDisconnect.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the async operation.</returns>
        protected override async Task PreDisconnectAsync()
        {
            // A running recording is stopped only when the backend is the SilentTools backend
            // type. After that, the statuses, the timer, the sensor handler and the stream are
            // shut down in turn.
            if( this.Backend is ISilentToolsBackend backend && backend.DataModelRecorder.IsRecording ) { await backend.DataModelRecorder.StopRecordingAsync(); }

            this.RemoveStatuses();

            this.StopSystemAvailabilityTimer();
            // This runs after the timer is stopped, so this last check sets the availability
            // output during disconnect.
            DoSystemUnavailableCheck();//update state to unavailable

            if( this.ConnectedTool != null )
            {
                this.ConnectedTool.SensorMissing -= this.HandleSensorMissing;
                await this.ConnectedTool.StopStreamAsync();
            }
        }

        /// <summary>
        /// Starts the data collection process required to produce a deflection calibration.
        /// </summary>
        public DeflectionCalibrator? StartDeflectionCalibration() => this.ConnectedTool?.StartDeflectionCalibration();

        /// <summary>
        /// Starts the data collection process required to produce a deflection calibration.
        /// </summary>
        public DeflectionCalibrator? StartDeflectionCalibration( int sampleCount, double stepTolerance, double minimumRsquared ) => this.ConnectedTool?.StartDeflectionCalibration( sampleCount, stepTolerance, minimumRsquared );

        /// <summary>
        /// Starts the data collection process required to produce a force calibration.
        /// </summary>
        public ForceCalibrator? StartForceCalibration( int sampleCount, double minimumRsquared, string? path = null ) => this.ConnectedTool?.StartForceCalibration( sampleCount, minimumRsquared, path );

        /// <summary>
        /// Gets the last time the deflection calibration was performed.
        /// </summary>
        public DateTime? LastDeflectionCalibration => this.ConnectedTool?.GetLastDeflectionCalibration();


        /// <summary>
        /// Check for valid tool name
        /// </summary>
        /// <param name="toolName">name to check</param>
        /// <returns>true if valid name; false if invalid name</returns>
        public override bool IsToolNameValid( string toolName )
        {
            // The checks run in order: not empty, at most 29 UTF-8 bytes, then the prefix followed
            // by one space. For example, if the prefix were "ABC", "ABC Mill 1" would pass, while
            // "ABCMill" and "ABC" would fail.
            if( string.IsNullOrEmpty( toolName ) ) { return false; }

            if( !IsToolNameLengthValid( toolName, out var _ ) ) { return false; }

            if( !toolName.StartsWith( ToolNamePrefix + " " ) ) { return false; }

            return true;
        }

        #endregion ToolRepresentation

        #region IToolLevelSource

        /// <summary>
        /// These return null while StreamingData or SetupData is null, that is, before
        /// initialization and after disconnect.
        /// </summary>
        ISingleDataSource<double> IToolLevelSource.Angle => StreamingData?.ToolLevelAngle;

        ISingleDataSource<bool> IToolLevelSource.AngleValid => StreamingData?.ToolLevelAngleValid;

        ISingleDataSource<double> IToolLevelSource.TargetAngle => this.SetupData?.TargetAngle;

        #endregion IToolLevelSource

        #region IToolCheckSource

        /// <summary>
        /// The sensor indices are fixed: the accelerometer is sensor 1 and the temperature sensor
        /// is sensor 0.
        /// </summary>
        IAccelerometerSource IToolCheckSource.AccelerometerSource => this.ConnectedTool.SurfaceQualitySource;
        ITemperatureSource IToolCheckSource.TemperatureSource => this.ConnectedTool.InternalTemperatureSource;
        int IToolCheckSource.AccelerometerSensorIndex => 1;
        int IToolCheckSource.TemperatureSensorIndex => 0;

        #endregion IToolCheckSource

        #region ISetToolName

        /// <summary>
        /// DeviceNameFilters
        /// </summary>
        List<string> ISetToolName.DeviceNameFilters => this.Backend.DeviceNameFilters;

        public bool IsReady => this.State == ToolRepresentationState.Ready;

        #endregion ISetToolName

        #region ISetPresets

        public string SurfaceRoughnessNameKey => KeyPhrase.Quantity_Finish;

        public string VibrationLevelNameKey => KeyPhrase.Quantity_Chatter;

        /// <summary>
        /// The load limit is always set, while IsSettingForceYLimit has neither an initializer nor
        /// a setter and so is always false.
        /// </summary>
        public bool IsSettingLoadLimit { get; } = true;

        public bool IsSettingForceYLimit { get; }

        /// <summary>
        /// The limit comes from the stored LoadMaximum, which is 0 when the common settings have
        /// none.
        /// </summary>
        public double MaxForceLimit => this.Information.LoadMaximum;

        #endregion ISetPresets

        private bool _isSensorMissingNotified = false;

        private void HandleSensorMissing( object? sender, SensorMissingEventArgs e )
        {
            // A positive count adds the warning item and a notification once per episode. A count
            // of zero or less resets the flag, clears every notification on the warning item and
            // removes the item.
            if( e.SensorsMissing > 0 )
            {
                if( this._isSensorMissingNotified )
                    return;
                this._isSensorMissingNotified = true;

                this.activeStatuses.Add( this.WarningStatusItem );

                var warningNotification = new StatusNotification
                    (
                        "sensors_off",
                        (KeyPhrase.Sensor_Missing_Notification_Title),
                        new StatusMessage( KeyPhrase.Sensor_Missing_StatusNotification_Text ),
                        string.Empty,
                        string.Empty
                    );

                // The pop-up depends on packet age: more than 4 s since the last packet gives the
                // bad-connection message, otherwise the sensor-missing message. For example, a
                // packet 5 s ago means bad connection.
                this.WarningStatusItem.NotificationsAdd( warningNotification );

                //heuristic - check if the last packet received is more than 4 sec ago, notify bad connection
                if( ( DateTime.UtcNow - this.ConnectedTool.LastPacketReceived ).TotalSeconds > 4 ) this.Backend.Notification.Notify( this, KeyPhrase.Connection_Bad_Notification_Title, KeyPhrase.Connection_Bad_Notification_Text );
                else this.Backend.Notification.Notify( this, KeyPhrase.Sensor_Missing_Notification_Title, KeyPhrase.Sensor_Missing_Notification_Text );
            }
            else
            {
                this._isSensorMissingNotified = false;
                this.WarningStatusItem.NotificationsClear();
                this.activeStatuses.Remove( this.WarningStatusItem );
            }
        }

        /// <summary>
        /// After a recording, points of interest are created automatically on the data model. The
        /// method finishes only when that creation has completed.
        /// </summary>
        public override async Task PostRecordingJobAsync( BrameNiaDataModel dataModel )
        {
            //process auto point of interests
            await dataModel.CreateAutoPointOfInterestsAsync();
        }

        /// <summary>
        /// Reports false when no tool is connected.
        /// </summary>
        public bool IsAutoStrainReset => this.ConnectedTool?.IsAutoStrainReset ?? false;

        /// <summary>
        /// Both trigger methods do nothing without a connected tool.
        /// </summary>
        public void StartStrainOffsetTriggering()
        {
            this.ConnectedTool?.StartStrainOffsetTriggering();
        }

        public void StopStrainOffsetTriggering()
        {
            this.ConnectedTool?.StopStrainOffsetTriggering();
        }

        /// <summary>
        /// Counts UTF-8 bytes, not characters. 29 ASCII letters pass, but 15 characters of two
        /// bytes each, 30 bytes in total, fail. maxLength is set to 29 in every case.
        /// </summary>
        public bool IsToolNameLengthValid( string toolName, out int maxLength )
        {
            maxLength = 29;

            if( Encoding.UTF8.GetByteCount( toolName ) > maxLength ) { return false; }

            return true;
        }

        public bool IsInvalidCharInToolName( string toolName, out string invalid )
        {
            invalid = "";

            return false;
        }
    }
}
