using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording
{
    public class DataModelRecorderService : IDataModelRecorderService
    {
        private DataModelRecorder recorder;
        private string currentFileName;
        public const string RecordingSubFolder = "recording";
        public const string DataSubFolder = "data";

        private Timer elapsedRecordingTimeUpdateTimer;

        private IToolRepresentation currentRecordingTool;

        private readonly Common.Processing.DataSource<bool> _IsRecordingSource = new Common.Processing.DataSource<bool>(false);
        private readonly Common.Processing.DataSource<bool> _IsAutoRecordPendingSource = new Common.Processing.DataSource<bool>(false);

        /// <summary>
        /// Indicates whether the recording service is currently recording
        /// </summary>
        public bool IsRecording
        {
            get { return _IsRecordingSource.Output; }

            private set => _IsRecordingSource.AddData(value);
        }
        
        /// <summary>
        /// Observe whether the recording service is currently recording, making it possible to respond to property change
        /// events
        /// </summary>
        public IObservable<bool> IsRecordingObservable => _IsRecordingSource.StartWith(_IsRecordingSource.Output)
                                                                                                .DistinctUntilChanged();

        /// <summary>
        /// Indicates whether the recording service is waiting for tool activation to begin auto recording
        /// </summary>
        public bool IsAutoRecordPending
        {
            get { return _IsAutoRecordPendingSource.Output; }
            private set => _IsAutoRecordPendingSource.AddData(value);
        }

        /// <summary>
        /// Observe whether the recording service is waiting for tool activation to begin auto recording
        /// </summary>
        public IObservable<bool> IsAutoRecordPendingObservable => _IsAutoRecordPendingSource.StartWith(_IsAutoRecordPendingSource.Output)
                                                                                                                .DistinctUntilChanged();

        /// <summary>
        /// Retrieves the start recording time as UTC time
        /// </summary>
        public DateTime StartRecordingTime { get; private set; }


        /// <summary>
        /// Gets and sets the current recording tool. If a tool is ready
        /// the recording will automatically be stopped if the tool state
        /// changes to something other than ready
        /// </summary>
        private IToolRepresentation CurrentRecordingTool
        {
            get => currentRecordingTool;
            set
            {
                if (currentRecordingTool != null)
                {
                    currentRecordingTool.StateChanged -= CurrentRecordingTool_StateChanged;
                }
                
                currentRecordingTool = value;
                
                if (currentRecordingTool != null)
                {
                    currentRecordingTool.StateChanged += CurrentRecordingTool_StateChanged;
                }
            }
        }

        private void CurrentRecordingTool_StateChanged(object sender, Common.ValueChangedEventArgs<ToolRepresentationState> e)
        {
            if (!IsRecording || e.OldValue != ToolRepresentationState.Ready || e.NewValue == ToolRepresentationState.Ready)
            {
                return;
            }

            // Fire and forget
            _ = Task.Run(async () =>
            {
                await StopRecordingAsync();

                notificationService.Notify(this, SilentToolsKeyPhrase.StatusEnum_LOST_CONNECTION, KeyPhrase.StopRecording_LostConnection, null, NotificationPriority.Info);
            });
        }

        public ProcessMetadataService MetadataService { get; }

        private readonly ISystemInfoService systemInfoService;
        private readonly Common.IStoragePathProvider storagePathProvider;

        private readonly IStatusManager statusManager;

        private readonly INotificationService notificationService;
        private readonly ISettingsManager settingsManager;
        private readonly IRecordDatabase recordDatabase;
        private readonly PendingRecordingInputService pendingRecordingInputService;
        private readonly IExternalConnectivity externalConnectivity;
        private readonly IServiceProvider serviceProvider;

        private BrameNiaDataModel dataModel;

        private Timer autoRecordTimer;

        private Timer significantInCutTimer;
        private bool isSignificantInCut;
        private bool isInCut;

        private Timer autoStopRecordingTimer;
        private CancellationTokenSource userConfirmationCancellationSource;

        private readonly StatusItem statusItem = new StatusItem("circle");

        public DataModelRecorderService(ISystemInfoService systemInfoService,
                                        Common.IStoragePathProvider storagePathProvider,
                                        IStatusManager statusManager,
                                        INotificationService notificationService,
                                        ISettingsManager settingsManager,
                                        IRecordDatabase recordDatabase,
                                        ProcessMetadataService metadataService,
                                        PendingRecordingInputService pendingRecordingInputService,
                                        IExternalConnectivity externalConnectivity,
                                        IServiceProvider serviceProvider)
        {
            this.systemInfoService = systemInfoService;
            this.storagePathProvider = storagePathProvider;
            this.statusManager = statusManager;
            this.notificationService = notificationService;
            this.settingsManager = settingsManager;
            this.recordDatabase = recordDatabase;
            this.pendingRecordingInputService = pendingRecordingInputService;

            MetadataService = metadataService;
            this.externalConnectivity = externalConnectivity;
            this.serviceProvider = serviceProvider;

            IsRecordingObservable.Subscribe((isRecording) =>
            {
                // Reset or restart the significant inCut timer
                // When a recording is completed (stopped)
                if (isRecording)
                {
                    // Start recording

                    // If we are already in cut when recording starts
                    // Start the timer, otherwise, wait for significant cut
                    if (isInCut)
                    {
                        StartSignificantInCutTimer();
                    }
                }
                else
                {
                    // Reset timers when recording stops
                    // The cut might have been canceled
                    // and we don't want to carry over states from a canceled cut
                    isSignificantInCut = false;
                    significantInCutTimer?.Dispose();
                    significantInCutTimer = null;
                }
            });
        }

        /// <summary>
        /// Start recording data from the tool previously connected to
        /// <see cref="SetCurrentToolAsync(IToolRepresentation)" />.
        /// Nothing is done here if no current tool is set. The recording
        /// is automatically stopped if the tool changes to a state other
        /// than ready.
        /// After calling this method the recording is running and remaining
        /// values lost during the tool connect phase should be added afterwards.
        /// </summary>
        /// <param name="tool">The tool to record from</param>
        /// <param name="purposeId">The unique identifier of the report setting</param>
        public Task StartRecordingAsync(IToolRepresentation tool, string purposeId)
        {
            return StartRecordingWithAdditionalValuesGuidAsync(tool,
                                                               purposeId);
        }

        /// <summary>
        /// Start recording data from the tool previously connected to
        /// <see cref="SetCurrentToolAsync(IToolRepresentation)" />.
        /// Nothing is done here if no current tool is set. The recording
        /// is automatically stopped if the tool changes to a state other
        /// than ready.
        /// After calling this method the recording is running and remaining
        /// values lost during the tool connect phase should be added afterwards.
        /// </summary>
        /// <param name="tool">The tool to record from</param>
        /// <param name="purposeId">The unique identifier of the report setting</param>
        /// <param name="additionalRecordingValues">Additional recording values to record.
        /// Can either be GUIDs from the complete list of recording values (e.g from
        /// <see cref="Tool.RecordingValues" />)
        /// or from <see cref="Tool.AdditionalRecordingValues" /> (Similar to
        /// the GUID representations in <see cref="AdditionalRecordingValues" />)</param>
        public Task StartRecordingWithAdditionalValuesAsync(IToolRepresentation tool,
                                                            string purposeId,
                                                            params string[] additionalRecordingValues)
        {
            return StartRecordingWithAdditionalValuesGuidAsync(tool,
                                                               purposeId,
                                                               additionalRecordingValues.Select(Guid.Parse)
                                                                                        .ToArray());
        }

        public Task StartRecordingWithAdditionalValuesGuidAsync(IToolRepresentation tool,
                                                                string purposeId,
                                                                params Guid[] additionalRecordingValues)
        {
            return StartRecordingWithSpecificDataDescriptionsAsync(tool,
                                                                   purposeId,
                                                                   tool?.ConnectedTool?.GetRecordingValues(additionalRecordingValues)
                                                                         ?.ToArray() ??
                                                                   Array.Empty<DataSourceDescriptionBundle>());
        }

        /// <summary>
        /// Start recording data from the tool previously connected to
        /// <see cref="SetCurrentToolAsync(IToolRepresentation)" />.
        /// Only values specified by <paramref name="specificRecordingValues" />
        /// are recorded (in addition to basic values such as timestamp).
        /// Nothing is done here if no current tool is set.
        /// The recording is automatically stopped if the tool changes
        /// to a state other than ready
        /// After calling this method the recording is running and remaining
        /// values lost during the tool connect phase should be added afterwards.
        /// </summary>
        /// <param name="tool">The tool to record from</param>
        /// <param name="purposeId">The unique identifier of the report setting</param>
        /// <param name="specificRecordingValues">Values to record. Can
        /// either be GUIDs from the complete list of recording values (e.g from
        /// <see cref="Tool.RecordingValues" />)
        /// or from <see cref="Tool.AdditionalRecordingValues" /></param>
        public Task StartRecordingWithSpecificValuesAsync(IToolRepresentation tool,
                                                          string purposeId,
                                                          params string[] specificRecordingValues)
        {
            return StartRecordingWithSpecificValuesGuidAsync(tool,
                                                             purposeId,
                                                             specificRecordingValues.Select(Guid.Parse)
                                                                                    .ToArray());
        }

        public Task StartRecordingWithSpecificValuesGuidAsync(IToolRepresentation tool,
                                                              string purposeId,
                                                              params Guid[] specificRecordingValues)
        {
            return StartRecordingWithSpecificDataDescriptionsAsync(tool,
                                                                   purposeId,
                                                                   tool?.ConnectedTool?.GetOnlySpecificRecordingValues(specificRecordingValues)
                                                                         ?.ToArray() ??
                                                                   Array.Empty<DataSourceDescriptionBundle>());
        }

        public Task StartRecordingWithAdditionalDataDescriptionsAsync(IToolRepresentation tool,
                                                                      string purposeId,
                                                                      params DataSourceDescriptionBundle[] additionalRecordingValues)
        {
            return StartRecordingWithSpecificDataDescriptionsAsync(tool,
                                                                   purposeId,
                                                                   tool?.ConnectedTool?.GetRecordingValues()
                                                                         .Concat(additionalRecordingValues)
                                                                         .ToArray() ??
                                                                   Array.Empty<DataSourceDescriptionBundle>());
        }

        public async Task StartRecordingWithSpecificDataDescriptionsAsync(IToolRepresentation tool,
                                                                          string purposeId,
                                                                          params DataSourceDescriptionBundle[]
                                                                              specificRecordingValues)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information,
                          "Start recording {0}",
                          tool?.Name);
            }

            var externalServiceRecorderService = serviceProvider.GetRequiredService<ExternalServiceRecorderService>();

            if (IsRecording)
            {
                return;
            }

            if (tool?.ConnectedTool == null && !externalConnectivity.ExternalServices.Any(es =>
            {
                return es.ConnectionStatus == ExternalServiceStatus.Connected;
            }))
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Ignored start recording command: No tool, and no connected external service");
                }

                return;
            }

            CurrentRecordingTool = tool;

            // Create a new model, make sure we are not logging into an existing one
            // and that we are not adding stuff at start that does not belong to start
            dataModel = BrameNiaDataModel.CreateNew();
            dataModel.GlobalReferenceTime = RecordingSource.GlobalReferenceTime;
            StartRecordingTime = DateTime.UtcNow;
            IsRecording = true;

            currentFileName = $"BrameNia_{DateTime.Now:yyMMdd-HHmmss}";
            statusItem.NotificationsAdd(new StatusNotification("circle",
                                                               KeyPhrase.Recording_Title,
                                                               KeyPhrase.Recording_Text,
                                                               "stop",
                                                               KeyPhrase.Recording_StopRecording,
                                                               false,
                                                               async connectionId => await StopRecordingAsync(connectionId, true, true),
                                                               currentFileName));
            statusItem.IsBusy = true;
            statusManager.AddStatus(statusItem);

            recorder = new DataModelRecorder();

            // Add live recording status
            var recordingDescriptor = new StatusDescription(KeyPhrase.Recording_Duration,
                                                            "00:00:00",
                                                            "timer");
            statusItem.DescriptionsAdd(recordingDescriptor);

            elapsedRecordingTimeUpdateTimer = new Timer(UpdateElapsedTime,
                                                        recordingDescriptor,
                                                        TimeSpan.FromSeconds(1),
                                                        TimeSpan.FromSeconds(1));
            
            TimeSpan? preRecordingLength = null;

            if (tool?.ConnectedTool != null)
            {
                currentRecordingTool = tool;
                tool.ConnectedTool.AddMetadataToDataModel(dataModel);
                preRecordingLength = tool.GetCurrentRecordingBufferLength();
            }

            // In the future, we could support adding pre-external service data.
            // To support that we can use the larger value of either the tool
            // ring buffer length or the external service buffer length here.
            var externalServiceRecordingBufferLength = externalConnectivity.PreRecordingBufferLength;

            if (externalServiceRecordingBufferLength.HasValue && !preRecordingLength.HasValue)
            {
                // Override
                preRecordingLength = externalServiceRecordingBufferLength.Value;
            }

            preRecordingLength ??= TimeSpan.FromSeconds(0);
            
            dataModel.Process.CustomerToolId = tool?.ActiveCncId;
            dataModel.Name = currentFileName;
            dataModel.System.SoftwareVersion = systemInfoService.SoftwareVersion;
            dataModel.System.SoftwareName = systemInfoService.SoftwareName;
            dataModel.System.DeviceName = systemInfoService.DeviceName;
            dataModel.System.DeviceId = systemInfoService.GetSystemId();
            dataModel.System.OperatingSystem = systemInfoService.OperatingSystem;
            dataModel.Process.StartTime = StartRecordingTime - preRecordingLength;
            dataModel.PurposeId = Guid.Parse(purposeId);

            var specificRecordingValuesList = specificRecordingValues.ToList();
            
            // Add external services data to recording
            specificRecordingValuesList.AddRange(externalServiceRecorderService.AvailableRecordingValues);
            externalServiceRecorderService.AddExternalServiceMetadata(dataModel);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Before {0}.{1}", "DataModelRecorder", "StartRecordAsync");
            }

            await recorder.StartRecordAsync(storagePathProvider.GetFolderPath(storagePathProvider.TempPath,
                                                                              RecordingSubFolder),
                                            currentFileName,
                                            dataModel,
                                            specificRecordingValuesList.ToArray());

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "After {0}.{1}", "DataModelRecorder", "StartRecordAsync");
            }
        }

        private void UpdateElapsedTime(object state)
        {
            if (state is StatusDescription statusDescription)
            {
                statusDescription.Message = new StatusMessage("{0}",
                                                              (DateTime.UtcNow - StartRecordingTime).TimeSpanWithTotalHoursToString());
            }
        }

        public void CopyFromMetadataPreset(ProcessMetadataPreset preset)
        {
            if (dataModel != null)
            {
                if (preset != null)
                {
                    ProcessMetadataService.CopyFromPreset(preset,
                                                          dataModel);
                }

                MetadataService.CopyFromSettings(dataModel);
            }
        }

        public Tooling.DataModel.ProcessMetadata GetProcessMetadata()
        {
            return dataModel?.Process;
        }

        /// <summary>
        /// Stops the recording, if it was running
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="isInputRequired"></param>
        /// <param name="requestConfirmation"></param>
        /// <returns>The generated and saved DataModel file, if the recording was stopped</returns>
        public async Task<BrameNiaDataModel> StopRecordingAsync(Guid? connectionId,
                                                                bool isInputRequired = true,
                                                                bool requestConfirmation = false)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Stop recording");
            }

            if (!IsRecording)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Tried stop recording, but {0} is already set to false", "IsRecording");
                }

                return null;
            }

            if (this.dataModel == null)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Stop recording, dataModel was null.");
                }

                throw new InvalidOperationException("Data model was null.");
            }

            if (recorder == null)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Stop recording, recorder was null.");
                }

                throw new InvalidOperationException("Recorder was null.");
            }

            autoStopRecordingTimer?.Dispose();
            autoStopRecordingTimer = null;
            
            var userConfirmed = false;

            if (requestConfirmation)
            {
                try
                {
                    userConfirmed = await notificationService.NotifyRequestBoolAsync(this,
                                                                                     connectionId.ToString(),
                                                                                     KeyPhrase.Recording_StopRecordingConfirmation_Title,
                                                                                     KeyPhrase.Recording_StopRecordingConfirmation_Message,
                                                                                     NotificationPriority.CustomerConfirmation,
                                                                                     KeyPhrase.Recording_StopRecording,
                                                                                     KeyPhrase.Button_Cancel,
                                                                                     userConfirmationCancellationSource?.Token ??
                                                                                     default);
                }
                catch (TaskCanceledException)
                {
                    // No need to log
                }
            }

            if (!requestConfirmation || userConfirmed)
            {
                var dataModel = await StopRecordingAsync();

                if (isInputRequired && dataModel != null)
                {
                    var datamodelSaveResult = await dataModel.SaveAsync();

                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Saved metadata to cut file: {0}", datamodelSaveResult);
                    }

                    if (recordDatabase != null)
                    {
                        await recordDatabase.UpsertDataModelAsync(dataModel);
                    }

                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Update record database finished");
                    }

                    pendingRecordingInputService.AddDataModelToQueue(connectionId, dataModel);
                }

                CurrentRecordingTool = null;

                return dataModel;
            }

            // No user confirmation, could not complete stop recording
            return null;
        }

        /// <summary>
        /// Stops recording
        /// </summary>
        /// <returns>The generated and saved DataModel file, if the recording was stopped</returns>
        public async Task<BrameNiaDataModel> StopRecordingAsync(string processId = null)
        {
            if (!IsRecording)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Tried stop recording, but {0} is already set to false", "IsRecording");
                }

                return null;
            }

            // Sanity check
            if (dataModel == null)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Stop recording, dataModel was null.");
                }

                throw new InvalidOperationException("Data model was null.");
            }

            if (recorder == null)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Stop recording, recorder was null.");
                }

                throw new InvalidOperationException("Recorder was null.");
            }

            IsRecording = false;

            // Stop updating the duration field, no need for this when
            // recording is stopped
            elapsedRecordingTimeUpdateTimer?.Dispose();
            elapsedRecordingTimeUpdateTimer = null;

            statusManager.RemoveStatus(statusItem);
            statusItem.IsBusy = false;
            statusItem.NotificationsClear();
            statusItem.DescriptionsClear();

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Before stop recording (recorder)");
            }

            await recorder.StopRecordAsync(PostProcessDataModelAsync);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "After stop recording (recorder)");
            }

            var targetFilePath = storagePathProvider.GetPathForFile(currentFileName + ".cut", DataSubFolder);
            File.Move(storagePathProvider.GetTempPathForFile(currentFileName + ".cut", RecordingSubFolder), targetFilePath);
            dataModel.FilePath = targetFilePath;

            // Update metadata from preset, could have been updated or changed by the GUI the last few
            // seconds
            UpdateMetadataFromPreset(processId);

            // Copy metadata
            UpdateModelFromCurrentMetadata(dataModel);

            var saveResult = await dataModel.SaveAsync();

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Saved metadata to cut file: {0}", saveResult);
            }

            if (recordDatabase != null)
            {
                await recordDatabase.UpsertDataModelAsync(dataModel);
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Update record database finished");
            }

            var result = dataModel;
            dataModel = null;
            CurrentRecordingTool = null;

            return result;
        }

        /// <summary>
        /// Fetches and update the data model with the currently active
        /// metadata preset, if any
        /// </summary>
        private void UpdateMetadataFromPreset(string processId)
        {
            var preset = MetadataService.GetPreset(processId);
            var processMetaData = GetProcessMetadata();

            if (processMetaData != null)
            {
                processMetaData.ProcessId = processId;
            }

            // Update run counters
            if (preset != null)
            {
                preset.LastLogged = DateTime.UtcNow;

                if (!preset.RunCount.HasValue)
                {
                    preset.RunCount = 0;
                }

                preset.RunCount++;
                
                try
                {
                    MetadataService.SavePreset(preset);
                }
                catch
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not save preset to increase run count");
                    }
                }

                if (processMetaData != null)
                {
                    processMetaData.Counter = preset.RunCount;
                }
            }

            CopyFromMetadataPreset(preset ?? MetadataService.SelectedPreset);
        }

        /// <summary>
        /// Copy data from service properties to the model to new preset names, so that even
        /// if we change the metadata service fields, the model field keeps its name bound to metadata
        /// service properties
        /// </summary>
        private void UpdateModelFromCurrentMetadata(BrameNiaDataModel dataModel)
        {
            dataModel.Process.ProcessId = MetadataService.ProcessId;
            dataModel.Process.PartNumber = MetadataService.ComponentId;
            dataModel.Process.BatchNumber = MetadataService.BatchNumber;
            dataModel.Process.PartSerialNumber = MetadataService.PartSerialNumber;
            dataModel.Process.OperationId = MetadataService.OperationId;
            dataModel.Process.MachineName = MetadataService.MachineName;
            dataModel.Process.MachineNumber = MetadataService.MachineNumber;
            dataModel.Process.Comment = MetadataService.Comment;
        }

        // Do tool/machine specific stuff BEFORE data model is saved
        private async Task PostProcessDataModelAsync(BrameNiaDataModel dataModel)
        {
            dataModel.Process.EndTime = DateTime.UtcNow;

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Post process data model start");
            }
            
            // Wait for the tool to complete it's postprocessing if any (e.g for DSI)
            if (CurrentRecordingTool != null)
            {
                await CurrentRecordingTool.PostRecordingJobAsync(dataModel);
                
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Post process data model finished");
                }
            }
        }

        public void AddPointOfInterest(PointOfInterest pointOfInterest)
        {
            dataModel?.PointsOfInterests.Add(pointOfInterest);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Added point of interest to datamodel ({0}): {1}", dataModel?.Name, pointOfInterest.TypeId);
            }
        }

        public void AddProcessStatus(PointOfInterest pointOfInterest)
        {
            dataModel?.ProcessStatuses.Add(pointOfInterest);

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Added process status to datamodel ({0}): {1}", dataModel?.Name, pointOfInterest.TypeId);
            }
        }

        public void AddExternalServiceEvent(PointOfInterest pointOfInterest)
        {
            dataModel?.ExternalServiceEvents.Add(pointOfInterest);

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Added external service event to datamodel ({0}): {1}", dataModel?.Name, pointOfInterest.TypeId);
            }
        }

        /// <summary>
        /// Start a timer that calls <see cref="HandleSignificantInCutTimer" />, unless a timer is already running or the
        /// significant inCut state is already reached.
        /// </summary>
        private void StartSignificantInCutTimer()
        {
            if (isSignificantInCut)
            {
                return;
            }
            
            if (significantInCutTimer == null)
            {
                // When the timer ticks, set IsSignificantInCut to true
                significantInCutTimer = new Timer(state => { HandleSignificantInCutTimer(); }, null, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            }
        }

        private void HandleSignificantInCutTimer()
        {
            isSignificantInCut = true;
            significantInCutTimer?.Dispose();
        }

        /// <summary>
        /// Set the current state of the internal inCut flag
        /// 
        /// If we enter a cut, and the recording is already running, a timer
        /// is started to indicate significant cut timer if we remain inCut for a few seconds
        /// 
        /// If we exit the cut, and we were already in cut, the timer is stopped and disposed.
        /// 
        /// IsSignificantInCut indicates that the recording is already running, we are in cut, and that we have remained in cut for
        /// a few seconds 
        /// 
        /// IsSignificantInCut should be checked before trying to autostop the recording, user perspective is that this indicates
        /// that the tool has actually started cutting
        /// </summary>
        /// <param name="inCut"></param>
        public void SetInCutState(bool inCut)
        {
            if (inCut == isInCut)
            {
                return;
            }

            isInCut = inCut;

            if (!inCut && significantInCutTimer != null)
            {
                // Reset significant inCut state
                significantInCutTimer?.Dispose();
                significantInCutTimer = null;

                return;
            }
                
            if (IsRecording)
            {
                StartSignificantInCutTimer();
            }
        }
        
        public void StartAutoRecordRequest(IToolRepresentation tool)
        {
            var settings = settingsManager.GetSettings<ReportSettings>();

            if (settings == null || settings.IsAutoRecordEnabled == false)
            {
                return;
            }

            if (autoRecordTimer == null && !IsRecording)
            {
                autoRecordTimer = new Timer(state => { HandleAutoRecordTimer(tool); }, null, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
                
                IsAutoRecordPending = true;
            }
        }

        public void StopAutoRecordRequest()
        {
            autoRecordTimer?.Dispose();
            autoRecordTimer = null;

            IsAutoRecordPending = false;
        }
        
        public void StopAutoStopRecordingRequest()
        {
            autoStopRecordingTimer?.Dispose();
            autoStopRecordingTimer = null;
            
            userConfirmationCancellationSource?.Cancel();
            userConfirmationCancellationSource?.Dispose();
            userConfirmationCancellationSource = null;
        }

        public void StartAutoStopRecordingRequest(int? overrideStopSeconds = null)
        {
            // Only start the timer if the recorder has significantly entered a cut state
            if (!isSignificantInCut)
            {
                return;
            }

            var settings = settingsManager.GetSettings<ReportSettings>();
            var seconds = overrideStopSeconds ?? settings.AutoStopDelaySeconds ?? 60;
            
            if (!IsRecording)
            {
                return;
            }
            
            if (autoStopRecordingTimer == null)
            {
                autoStopRecordingTimer = new Timer(state => { HandleAutoStopRecording(); }, null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
        }

        private async void HandleAutoStopRecording()
        {
            var requestConfirmation = settingsManager.GetSettings<ReportSettings>().IsAutoStopRecordEnabled == false;
            autoStopRecordingTimer?.Dispose();
            autoStopRecordingTimer = null;

            if (!IsRecording)
            {
                return;
            }

            if (requestConfirmation)
            {
                var userConfirmed = false;
                Guid? responder = null;

                userConfirmationCancellationSource ??= new CancellationTokenSource();

                try
                {
                    (responder, userConfirmed) = await notificationService.NotifyRequestGuidBoolAsync(this,
                                                                                                      null,
                                                                                                      KeyPhrase.Recording_StopRecordingConfirmation_Title,
                                                                                                      KeyPhrase.Recording_AutoStopRecordingConfirmation_Message,
                                                                                                      NotificationPriority.CustomerConfirmation,
                                                                                                      KeyPhrase.Recording_StopRecording,
                                                                                                      KeyPhrase.Button_Cancel,
                                                                                                      userConfirmationCancellationSource?.Token ??
                                                                                                      default);
                }
                catch (TaskCanceledException)
                {
                    // No need to log
                }
                catch (OperationCanceledException)
                {
                    // No need to log
                }

                if (userConfirmed)
                {
                    await StopRecordingAsync(responder, requestConfirmation: false);
                }
            }
            else
            {
                await StopRecordingAsync();
            }
        }

        /// <summary>
        /// Calls <see cref="StopAutoRecordRequest" /> and <see cref="StartRecordingAsync" />, so make sure to move this to background task
        /// or there will be a deadlock if started from cutprogram change detected
        /// </summary>
        /// <param name="tool"></param>
        private void HandleAutoRecordTimer(IToolRepresentation tool)
        {
            if (!IsRecording)
            {
                var settings = settingsManager.GetSettings<ReportSettings>();

                if (settings != null && settings.IsAutoRecordEnabled)
                {
                    Task.Run(async () => { await StartRecordingAsync(tool, BrameNiaDataModelPurposeIds.MachiningProcessRecordingGuid); });
                }
            }

            StopAutoRecordRequest();
        }
    }
}
