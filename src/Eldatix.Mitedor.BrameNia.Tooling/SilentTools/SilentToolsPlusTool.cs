/*
 * Runs a tool made of several networked sensor modules. It discovers the modules, reads and
 * repairs each module's blob, wires the modules into shared processing objects, then streams under
 * a watchdog. InitializeAsync starts the packet handler and discovers modules. FinishSetupAsync
 * reads blobs, builds processing and registers watchdog jobs. StartStreamAsync then starts the
 * modules and the watchdog. Tool-name requests pause streaming and resume it afterwards. Firmware
 * paths cover bundled updates with progress, electronics checks that power-cycle peripherals, and
 * restoring firmware from encrypted snapshot files on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.IO;
using System.Reactive.Disposables;
using System.Reflection;

using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.Common.Watchdog;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob;
using ProtoBuf;
using System.Security.Cryptography;
using System.Text;
using Eldatix.Mitedor.BrameNia.Electronics.Box3;
using Eldatix.Mitedor.BrameNia.Electronics.Box1;
using Eldatix.Mitedor.BrameNia.Electronics.Box2;
using Eldatix.Mitedor.BrameNia.Electronics.Zelda;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Electronics.CustomResponses;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools
{
    /// <summary>
    /// Represents a Silent Tools Plus, it can consist of multiple send modules.
    /// </summary>
    public class SilentToolsPlusTool : Tool, IRDTeenessProtocolTool
    {
        #region Public constants
        /// <summary>
        /// The private constructor passes this id to the base Tool constructor, so every instance
        /// built through either public constructor carries this tool type.
        /// </summary>
        public const string ToolTypeIdString = "7e0ccbab-011c-4635-99ae-3417c40a6bdb";
        /// <summary>
        /// Period of the watchdog job that polls peripheral clocks in FinishSetupAsync.
        /// PrefillAvailableRecordingValues also passes twice this value, two minutes, to each
        /// module's recording values.
        /// </summary>
        private static readonly TimeSpan getClockPeriod = TimeSpan.FromMinutes(1);
        #endregion

        #region Public static properties
        /// <summary>
        /// Buffer length given to every recording source created here, both the per-module values
        /// and the processing values, so a recording can start with the last ten seconds of data.
        /// </summary>
        public static readonly TimeSpan PreRecordingBufferLength = TimeSpan.FromSeconds(10);
        /// <summary>
        /// A single static array shared by all instances; GetRecordingValueGuids returns it as it
        /// stands.
        /// </summary>
        public static IEnumerable<Guid> RecordingValueGuids { get; } = new Guid[] {
            Guid.Parse("41b00061-2d9e-4438-8f6a-1491d6f12611"),
            Guid.Parse("0a579244-3b90-41db-a99d-f8e049c76f19"),
            Guid.Parse("1ac34e66-f39d-43a8-b4b9-6459eb3ebc63"),
            Guid.Parse("ef45eeef-d42c-47a2-abf9-111f337904c2"),
            Guid.Parse("1b96900f-70d3-4e32-b843-44029f8133a9"),
            Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c"),
            Guid.Parse("6c8f6ac9-2d21-4c8e-976b-2e063c390aed"),
            Guid.Parse("1c11e712-c7b1-4557-9858-a0e43e6854ec"),
            Guid.Parse("5d69f34c-aada-480a-a9d2-7b5c60e48653")
        };
        #endregion

        /// <summary>
        /// Both public constructors chain here, so the tool type id is set before Client is
        /// assigned.
        /// </summary>
        private SilentToolsPlusTool()
            : base(Guid.Parse(ToolTypeIdString))
        {
        }

        public SilentToolsPlusTool(Stream inputStream, Stream outputStream)
            : this()
        {
            // Wrapping the streams does not start the handler; CreateNetworkClientAsync starts it
            // when InitializeAsync runs.
            var streamPacketHandler = new StreamPacketHandler(inputStream, outputStream);
            this.Client = new BrameNiaNetworkClient() { PacketHandler = streamPacketHandler };
        }

        public SilentToolsPlusTool(BrameNiaNetworkClient client)
            : this()
        {
            // A null client throws at once, since later members dereference Client without
            // checking it.
            this.Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        #region Private fields
        /// <summary>
        /// Cleared at the start of each SetupProcessing call and refilled there, then copied into
        /// the InCutProcessing that the call builds.
        /// </summary>
        private readonly List<InCutCertaintySource> inCutCertaintySources = new List<InCutCertaintySource>();
        #endregion

        #region Processing
        /// <summary>
        /// Holder that SetupProcessing fills with processing objects.
        /// PrefillAvailableRecordingValues reads its properties by reflection, and the calibrators
        /// receive its Deflection and Load.
        /// </summary>
        public SilentToolsProcessing Processing { get; } = new SilentToolsProcessing();

        /// <summary>
        /// Reassigned by SetupProcessing whenever it meets a module of a matching type. If two
        /// modules match, the one enumerated later replaces the earlier object.
        /// </summary>
        private ToolLevelProcessing ToolLevel;
        private SurfaceQualityProcessing SurfaceQuality;
        /// <summary>
        /// Set by SetupProcessing to the load-and-deflection module. The calibrator factories pass
        /// it on as is, so they pass null if no such module was set up.
        /// </summary>
        private ISensorModuleType strainSensorModule;
        private DeflectionProcessing Deflection;
        private LoadProcessing Load;
        private TemperatureProcessing PcbTemperature;
        private InCutProcessing InCutCertainty;
        private IPowerSupplySource PowerSupplySource;
        private PowerProcessing Power;
        #endregion

        #region Watchdog
        /// <summary>
        /// Runs its registered jobs on a two-second period. FinishSetupAsync adds the jobs,
        /// StartStreamAsync starts the handler, StopStreamAsync stops it and Dispose disposes it.
        /// </summary>
        public WatchdogJobHandler Watchdog { get; } = new WatchdogJobHandler(TimeSpan.FromSeconds(2), false);

        /// <summary>
        /// State for the outgoing-queue watchdog job: the queue length seen at the previous check,
        /// and how many checks in a row were above 90 packets without the queue shrinking.
        /// </summary>
        private int lastOutgoingPacketQueueCount = 0;
        private int numberOfConsecutivePacketQueueChecksExeedingLimit = 0;
        #endregion

        #region Public properties
        internal BrameNiaNetworkClient Client { get; private set; }
        /// <summary>
        /// Null until SetupProcessing meets a module of a matching type; the app-settings save and
        /// get methods dereference these sources directly.
        /// </summary>
        public IAccelerometerSource ToolLevelSource { get; private set; }
        public IAccelerometerSource SurfaceQualitySource { get; private set; }
        public ITemperatureSource InternalTemperatureSource { get; private set; }
        public IStrainSource LoadAndDeflectionSource { get; private set; }

        public event EventHandler<SensorMissingEventArgs> SensorMissing;

        /// <summary>
        /// The count check is needed because All over an empty collection returns true, which would
        /// report streaming with no modules connected.
        /// </summary>
        public bool IsStreaming => Client != null && Client.ConnectedSensorModules.Count > 0 && Client.ConnectedSensorModules.Values.All(s => s.IsStreaming);
        /// <summary>
        /// Falls back to DateTime.MinValue when there is no client, so callers comparing timestamps
        /// see an old time rather than null.
        /// </summary>
        public DateTime LastPacketReceived => Client?.PacketHandler.Statistics.LastPacketReceived ?? DateTime.MinValue;
        BrameNiaNetworkClient IRDTeenessProtocolTool.Client => Client;
        #endregion

        /// <summary>
        /// Lets other types, such as the watchdog sensor-missing job that FinishSetupAsync gives
        /// this tool, raise SensorMissing with the tool as sender.
        /// </summary>
        internal void RaiseSensorMissing(SensorMissingEventArgs e) => this.SensorMissing?.Invoke(this, e);

        /// <summary>
        /// Takes an optional snapshot, then updates each module that needs it in
        /// CreateUpdateFirmwareList order, reboots through the root module and waits about five
        /// seconds. A failing module does not stop the rest; it only makes the result false.
        /// </summary>
        protected internal override async Task<bool> UpdateFirmwareToBundledAsync(FirmwareUpdater firmwareUpdater, CancellationToken cancellationToken, string encryptionKeyInput, IProgress<double> currentProgress, IProgress<double> totalProgress)
        {
            var updateModules = CreateUpdateFirmwareList();

            // One step per module plus the final wait, and one more below when a snapshot is
            // taken. For example, two modules with LocalAppFolder set give 4 steps: snapshot 0,
            // modules 1 and 2, wait 3.
            var numberOfSteps = updateModules.Count + 1;
            var updateIndex = 0;
            // The snapshot is written only when a local app folder is configured; updateIndex then
            // starts module steps at 1 instead of 0.
            if (!string.IsNullOrWhiteSpace(firmwareUpdater.LocalAppFolder))
            {
                numberOfSteps += 1;
                var snapshotProgress = new Progress<double>((double progressValue) =>
                {
                    currentProgress.Report(progressValue);
                    totalProgress.Report(progressValue / numberOfSteps);
                });
                var snapshot = await Client.CreateSnapshotAsync(snapshotProgress);
                // Takes the ToolId of the first module snapshot that has one; toolId is null when
                // no snapshot carries an id.
                var toolId = snapshot.SensorModuleSnapshots
                    .Where(s => !string.IsNullOrEmpty(s.ToolId))
                    .FirstOrDefault()?.ToolId;

                await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(firmwareUpdater.LocalAppFolder, toolId, snapshot, encryptionKeyInput);
                updateIndex++;
            }

            var isFirmwareUpdateSuccess = true;
            foreach (var updateModule in updateModules)
            {
                firmwareUpdater.CurrentStep = updateIndex;
                var localIndex = updateIndex; // Caputre the step to be able to provide correct numbers from another thread
                var updateProgress = new Progress<double>((double progressValue) =>
                {
                    currentProgress.Report(progressValue);
                    // With 4 steps and localIndex 1, a module at 50% reports (1 + 0.5) / 4 = 0.375
                    // overall, so each module fills its own quarter of the total bar.
                    totalProgress.Report((localIndex + progressValue) / numberOfSteps);
                });

                // Ensure that progress can continue from the previous one, otherwise the progressing bar will go backwards.
                await Task.Delay(1000);

                // If the firmware update for one of the modules fails we still want to continue with the other ones, but report the fail via return value
                if (!await updateModule.UpdateFirmwareToBundledAsync(updateProgress, cancellationToken))
                {
                    // The failure is recorded but the loop goes on, so the remaining modules still
                    // get their update.
                    isFirmwareUpdateSuccess = false;
                }
                updateIndex++;
            }

            // Modules are only rebooted after every update has been attempted; the root module
            // comes last in the update list.
            await this.RebootAsync();
            firmwareUpdater.CurrentStep = updateIndex;

            var waitProgress = new Progress<double>((double progressValue) =>
            {
                currentProgress.Report(progressValue);
                // updateIndex no longer changes after the loop, so this callback can read it
                // directly. With 4 steps the wait spans 0.75 to 1.0, and without a snapshot (count
                // + 1 steps) it also ends at 1.0.
                totalProgress.Report((updateIndex + progressValue) / numberOfSteps);
            });

            // Fifty delays of 100 ms give roughly five seconds. The loop reports 0 to 0.98, and
            // the explicit 1.0 afterwards completes the bar.
            const int numberOfWaitingSteps = 50;
            for (var step = 0; step < numberOfWaitingSteps; step++)
            {
                await Task.Delay(100);
                ((IProgress<double>)waitProgress).Report((double)step / numberOfWaitingSteps);
            }
            ((IProgress<double>)waitProgress).Report(1.0);

            return isFirmwareUpdateSuccess;
        }

        #region Public override methods
        private async Task CreateNetworkClientAsync()
        {
            // The handler is started only if it is not already running, so calling InitializeAsync
            // again reuses the running handler.
            if (this.Client.PacketHandler.State != StreamPacketHandlerState.Running)
            {
                await this.Client.PacketHandler.StartAsync();
            }
        }

        /// <summary>
        /// Returns Error when no module is found, Initialized when the last client initialization
        /// succeeded, and PartlyInitialized otherwise. A single found module triggers one retry
        /// after a one-second pause.
        /// </summary>
        public override async Task<ToolState> InitializeAsync(CancellationToken cancellationToken)
        {
            await this.CreateNetworkClientAsync();
            cancellationToken.ThrowIfCancellationRequested();

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Setting up tool, discovering sensor modules.");
            }
            var result = await this.Client.InitializeAsync();
            cancellationToken.ThrowIfCancellationRequested();

            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Sensor modules discovered: {0}", this.Client.ConnectedSensorModules.Count);
            }
            // With no modules there is nothing to retry or set up, so setup stops here with Error.
            if (this.Client.ConnectedSensorModules.Count == 0)
            {
                return ToolState.Error;
            }

            // Try once more if only 1 sensor was found (like a delay or a fix after power save, only for ST+).
            if (this.Client.ConnectedSensorModules.Count == 1)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Found only 1 sensor module for ST+, will try to initialize again in case of returning from a power save");
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The delay takes the token, so cancelling during the pause throws instead of
                // waiting out the second.
                await Task.Delay(1000, cancellationToken);

                result = await this.Client.InitializeAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Only the outcome of the last InitializeAsync call counts, so a successful retry
            // replaces an earlier failure.
            if (result)
            {
                return ToolState.Initialized;
            }
            else
            {
                return ToolState.PartlyInitialized;
            }
        }

        /// <summary>
        /// Modules start one after another and cancellation is checked between them. A cancel
        /// therefore leaves earlier modules streaming and the watchdog not started, because the
        /// watchdog starts only after every module.
        /// </summary>
        public override async Task StartStreamAsync(CancellationToken cancellationToken)
        {
            foreach (ISensorModule sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                await sensorModule.StartStreamAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }
            this.Watchdog.Start();
        }

        /// <summary>
        /// Keys the versions by device type; Dictionary.Add throws ArgumentException if two
        /// connected modules report the same DeviceType.
        /// </summary>
        public override Dictionary<string, string> GetFirmwareVersions()
        {
            var result = new Dictionary<string, string>();

            foreach (ISensorModule sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                result.Add(sensorModule.Information.DeviceType, sensorModule.Information.FirmwareVersion.Version.ToString());
            }

            return result;
        }

        /// <summary>
        /// Asks each Box3 or Zelda module in turn for its Bluetooth name and stops at the first
        /// successful answer. A failed answer moves on to the next module. DeviceName becomes that
        /// name, or fallback when none answered.
        /// </summary>
        public override async Task<string> GetDeviceNameAsync(string fallback = null)
        {
            string deviceName = null;

            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "GetDeviceName, connected sensor modules: {0}", Client.ConnectedSensorModules.Values.Count);
            }
            foreach (ISensorModule sensorModule in Client.ConnectedSensorModules.Values)
            {
                if (sensorModule.SpecificSensorModule is Box3Sensor box3Module)
                {
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "GetDeviceName, found box3");
                    }
                    var getDeviceNameForBox3 = await box3Module.GetBluetoothDeviceNameAsync();
                    if (getDeviceNameForBox3.IsSuccessful)
                    {
                        deviceName = getDeviceNameForBox3.Value;
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose, "GetDeviceName, box3 name: {0}", deviceName ?? "<NULL>");
                        }
                        break;
                    }
                }
                if (sensorModule.SpecificSensorModule is ZeldaSensor zeldaModule)
                {
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "GetDeviceName, found zelda");
                    }
                    var getDeviceNameForZelda = await zeldaModule.GetBluetoothDeviceNameAsync();
                    if (getDeviceNameForZelda.IsSuccessful)
                    {
                        deviceName = getDeviceNameForZelda.Value;
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose, "GetDeviceName, zelda name: {0}", deviceName ?? "<NULL>");
                        }
                        break;
                    }
                }
            }
            DeviceName = deviceName ?? fallback;

            return DeviceName;
        }

        public override async Task StopStreamAsync()
        {
            // The watchdog is stopped before the modules, so its jobs do not run while streams are
            // being shut down.
            this.Watchdog?.Stop();
            foreach (ISensorModule sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                var response = await sensorModule.StopStreamAsync();
                if (!response.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "StopStream sensorModule{0}: {1}", sensorModule.Name, response.ErrorDescription);
                }
            }
        }
        #endregion

        /// <summary>
        /// Stops every module whose ShouldStream is set and returns a disposable that starts that
        /// same list again. Callers use it in a using block around requests sent to the modules.
        /// </summary>
        private async Task<IDisposable> PauseStreamingAsync()
        {
            // ToList fixes the set of modules now, so the resume restarts exactly the modules that
            // were paused, even if the connected set changes meanwhile.
            var streamingModules = this.Client.ConnectedSensorModules.Values.Where(s => s.ShouldStream).ToList();
            foreach (ISensorModule sensorModule in streamingModules)
            {
                var response = await sensorModule.StopStreamAsync();
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "PauseStreaming, sensor {0}, success: {1}", sensorModule.NetworkAddress, response.IsSuccessful);
                if (!response.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "PauseStreaming, sensorModule {0}: {1}", sensorModule.NetworkAddress, response.ErrorDescription);
                }
            }

            // Disposable.Create takes an action, so the async lambda runs as async void. Dispose
            // returns at the first await, and leaving the using block does not wait for streaming
            // to resume.
            return Disposable.Create(streamingModules, async s =>
            {
                foreach (ISensorModule sensorModule in s)
                {
                    var response = await sensorModule.StartStreamAsync();
                    if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "ResumeStreaming, sensor {0}, success: {1}", sensorModule.NetworkAddress, response.IsSuccessful);
                    if (!response.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "ResumeStreaming, sensorModule {0}: {1}", sensorModule.NetworkAddress, response.ErrorDescription);
                    }
                }
            });
        }

        #region Name and id handlers
        public override async Task SaveToolNameAsync(string toolName)
        {
            // Records null when the requested name equals the current ToolName and the new name
            // otherwise, before any module is contacted.
            PendingNameDataSource.AddData(toolName == ToolName ? null : toolName);

            var tasks = new Dictionary<ushort, Task<ValueResponse<int>>>();
            using (await PauseStreamingAsync())
            {
                // To ensure that all connected sensor modules share the same tool name the new tool name must be set to all available sensor modules.
                foreach (var sensorModule in this.Client.ConnectedSensorModules.Values.Where(t => t.SpecificSensorModule is IToolIdentification))
                {
                    // All requests are started before any is awaited, so the modules are written
                    // in parallel. Results are keyed by network address so failures can be logged
                    // per module.
                    tasks.Add(sensorModule.NetworkAddress, (sensorModule.SpecificSensorModule as IToolIdentification).SetToolNameAsync(toolName));
                }
                await Task.WhenAll(tasks.Values);
                foreach (var task in tasks)
                {
                    if (!task.Value.Result.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "SetToolName, sensorModule {0}: {1}", task.Key, task.Value.Result.ErrorDescription);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the name from every identifying module while streaming is paused. The current
        /// ToolName wins if any module holds it; otherwise the first module's value is used, then
        /// DeviceName, then a fixed placeholder.
        /// </summary>
        public override async Task<string> GetToolNameAsync()
        {
            var tasks = new Dictionary<ushort, Task<ValueResponse<string>>>();
            using (await PauseStreamingAsync())
            {
                foreach (var sensorModule in this.Client.ConnectedSensorModules.Values.Where(t => t.SpecificSensorModule is IToolIdentification))
                {
                    tasks.Add(sensorModule.NetworkAddress, (sensorModule.SpecificSensorModule as IToolIdentification).GetToolNameAsync());
                }
                await Task.WhenAll(tasks.Values);
                foreach (var task in tasks)
                {
                    if (!task.Value.Result.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "GetToolName, sensorModule {0}: {1}", task.Key, task.Value.Result.ErrorDescription);
                    }
                }

                var toolNames = tasks.Values.Select(t => t.Result.Value).ToList();

                // A single distinct value means agreement. With no identifying modules the count
                // is 0, so the warning branch runs and lists no addresses.
                if (toolNames.Distinct().Count() == 1)
                {
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "All connected sensor modules has the same name: {0}", toolNames.First());
                    }
                }
                else
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Different tool name stored in connected sensor modules:");
                    }
                    foreach (var task in tasks)
                    {
                        if (Log.CheckLogLevel(LogLevel.Warning))
                        {
                            Log.Write(LogLevel.Warning, "Address {0}: {1}", task.Key, task.Value.Result.Value);
                        }
                    }
                }

                // Keeping the current name when any module stores it avoids switching names while
                // modules disagree.
                if (toolNames.Any(name => name == this.ToolName))
                {
                    return this.ToolName;
                }

                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "GetToolName, did not find {0} in list with {1} names", this.ToolName ?? "<NULL>", toolNames.Count);
                }

                // This is the first entry in request order, which is null when no module was asked
                // or when the first module's reply had no value, even if a later module returned a
                // name.
                string toolname = toolNames.FirstOrDefault();
                if (toolname == null && Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "GetToolName, No names in nameList");
                }

                this.ToolName = toolname ?? this.DeviceName ?? "-- NoNameFound --";

                return this.ToolName;
            }
        }
        #endregion

        #region Processing and blob
        /// <summary>
        /// For each module it prepares streaming, then checks the module's interfaces and its type
        /// against the DataSourceValidTypes lists to pick the sources and build processing. The
        /// results go into Processing. Afterwards it builds in-cut detection from all collected
        /// certainty sources.
        /// </summary>
        public void SetupProcessing(IEnumerable<ISensorModule> sensorModules)
        {
            inCutCertaintySources.Clear();
            foreach (var sm in sensorModules)
            {
                // Called for every module before any classification, whether or not the module
                // ends up feeding processing.
                sm.SpecificSensorModule.SetUpForStreaming();
                var type = sm.SpecificSensorModule.GetType();
                // Falls back to the tool-level GetCommonAppSettings, which looks at sources
                // assigned so far, then at any module, then at defaults.
                var commonSettings = sm.Blob.Container?.GetCommonAppSettings() ?? GetCommonAppSettings();

                if (sm.SpecificSensorModule is IAccelerometerSource accSource)
                {
                    // Missing accelerometer settings are replaced by defaults, so
                    // SurfaceQualityProcessing always receives a settings object.
                    var accelSettings = accSource.GetAccelerometerAppSettings() ?? DefaultBlobs.CreateDefaultAccelerometerAppSettings();

                    if (DataSourceValidTypes.ToolLevelSensorTypes.Contains(type))
                    {
                        this.ToolLevelSource = accSource;
                        this.ToolLevel = new ToolLevelProcessing(this.ToolLevelSource);
                        this.Processing.ToolLevelAngle = ToolLevel;
                    }
                    if (DataSourceValidTypes.SurfaceQualitySensorTypes.Contains(type))
                    {
                        this.SurfaceQualitySource = accSource;
                        this.SurfaceQuality = new SurfaceQualityProcessing(this.SurfaceQualitySource, accelSettings);
                        this.Processing.SurfaceQuality = this.SurfaceQuality;
                    }
                    if (DataSourceValidTypes.InCutDetectionSensorTypes.Contains(type))
                    {
                        // The numeric arguments are passed to InCutCertaintyAccelerometer as they
                        // stand.
                        inCutCertaintySources.Add(new InCutCertaintyAccelerometer(accSource, 0.19149, 1.0, 3));
                    }
                }

                if (sm.SpecificSensorModule is ITemperatureSource tempSource
                    && DataSourceValidTypes.InternalTemperatureSensorTypes.Contains(type))
                {
                    this.InternalTemperatureSource = tempSource;
                    // First throws InvalidOperationException when the source has no sensor at the
                    // PcbSurface position.
                    var selectedSource = this.InternalTemperatureSource.Sources
                        .Where(t => t.Position == TemperatureSensorPosition.PcbSurface)
                        .First();

                    this.PcbTemperature = new TemperatureProcessing(this.InternalTemperatureSource, selectedSource, 1.0f, 128, 4);

                    this.Processing.Temperature = this.PcbTemperature;
                }

                if (sm.SpecificSensorModule is IStrainSource strainSource)
                {
                    if (DataSourceValidTypes.LoadAndDeflectionSensorTypes.Contains(type))
                    {
                        this.strainSensorModule = sm.SpecificSensorModule;
                        this.LoadAndDeflectionSource = (IStrainSource)sm.SpecificSensorModule;
                        //Processing setup must be done in one spot, primarily because PreProcessing might be shared by processing
                        var preProcessingProcessing = new SilentToolsStrainPreProcessing(this.LoadAndDeflectionSource);
                        // Deflection and Load are built from one pre-processing instance, so both
                        // read the same pre-processed strain data.
                        this.Deflection = new DeflectionProcessing(preProcessingProcessing, CalibrationValuesHelperStrain.GetCalibrationDeflectionX(sm));
                        this.Processing.Deflection = this.Deflection;

                        this.Load = new LoadProcessing(preProcessingProcessing, commonSettings.LoadMaximum, CalibrationValuesHelperStrain.GetCalibrationForceX(sm), CalibrationValuesHelperStrain.GetCalibrationForceY(sm));
                        this.Processing.Load = Load;
                    }

                    // Deflection may come from this module or from an earlier one, even in an
                    // earlier call, since the field is not reset. Without it, no strain in-cut
                    // source is added.
                    if (DataSourceValidTypes.InCutDetectionSensorTypes.Contains(type) && Deflection != null)
                    {
                        var strainPreProcessing = Deflection.PreProcessing;
                        inCutCertaintySources.Add(new InCutCertaintyStrain(strainPreProcessing, 800, 1.0));
                    }
                }

                if (sm.SpecificSensorModule is IPowerSupplySource && DataSourceValidTypes.PowerSupplySensorTypes.Contains(type))
                {
                    this.PowerSupplySource = (IPowerSupplySource)sm.SpecificSensorModule;
                    this.Power = new PowerProcessing(this.PowerSupplySource);
                    this.Processing.Power = Power;
                }
            }
            // In-cut sensitivity comes from the first module whose blob holds common settings, or
            // from defaults when none does.
            var anyCommonAppSettings = sensorModules
                .Select((sm) => sm.Blob.Container?.GetCommonAppSettings()).Where((appSettings) => appSettings != null).FirstOrDefault()
                    ?? DefaultBlobs.CreateCommonAppSettings();

            this.InCutCertainty = new InCutProcessing(inCutCertaintySources.ToArray());
            // GetValueOrDefault yields the type's default when the settings carry no sensitivity.
            this.InCutCertainty.InCutSensitivity.AddData(anyCommonAppSettings.InCutSensitivity.GetValueOrDefault());
            this.Processing.InCut = this.InCutCertainty;
        }
        #endregion

        #region Blob
        public async Task<int> SaveAccelerometerAppSettingsAsync(AccelerometerAppSettings settings, string basePath = null, string encryptionKeyInput = null)
        {
            // A non-zero result means the write failed; it is logged and returned to the caller
            // unchanged.
            var result = await this.SurfaceQualitySource.WriteAppSettingsAsync(settings, basePath, encryptionKeyInput);
            if (result != 0 && Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Write AccelerometerAppSettings failed with: {0}", result);
            }
            return result;
        }

        public async Task<int> SaveStrainSourceAppSettingsAsync(StrainSourceAppSettings settings, string basePath = null, string encryptionKeyInput = null)
        {
            var result = await this.LoadAndDeflectionSource.WriteAppSettingsAsync(settings, basePath, encryptionKeyInput);
            if (result != 0 && Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Write StrainSourceAppSettings failed with: {0}", result);
            }
            return result;
        }

        /// <summary>
        /// Will call WriteCommonAppSettingAsync on all connected sensormodules, no need to set all blobContainers to common appsettings.
        /// </summary>
        public async Task SaveCommonAppSettingsAsync(CommonAppSettings settings, string basePath = null, string encryptionKeyInput = null)
        {
            // Root-node modules are skipped; each other module writes the same settings, and a
            // failure is logged without stopping the loop.
            foreach (var sensorModule in Client.ConnectedSensorModules.Values.Where(s => !s.IsRootNode))
            {
                var result = await sensorModule.WriteCommonAppSettingAsync(settings, basePath, encryptionKeyInput);
                if (result != 0 && Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Write CommonAppSettings to {0}.Blob failed with: {1}", sensorModule.NetworkAddress, result);
                }
            }
        }

        /// <summary>
        /// Both getters fall back to default settings when the source has none stored.
        /// </summary>
        public AccelerometerAppSettings GetAccelerometerAppSettings() => this.SurfaceQualitySource.GetAccelerometerAppSettings() ?? DefaultBlobs.CreateDefaultAccelerometerAppSettings();
        public StrainSourceAppSettings GetStrainSourceAppSettings() => this.LoadAndDeflectionSource.GetStrainSourceAppSettings() ?? DefaultBlobs.CreateDefaultStrainSourceAppSettings();
        /// <summary>
        /// Looks first in the surface-quality module's blob, then in the strain module's blob, then
        /// in any connected module's blob, and finally falls back to default settings.
        /// </summary>
        public CommonAppSettings GetCommonAppSettings()
        {
            ISensorModuleType sensorModuleSurface = this.SurfaceQualitySource as ISensorModuleType;
            if (sensorModuleSurface != null)
            {
                var commonSettings = sensorModuleSurface.BaseSensorModule.Blob.Container.GetCommonAppSettings();
                if (commonSettings != null)
                    return commonSettings;
            }

            ISensorModuleType sensorModuleStrain = this.LoadAndDeflectionSource as ISensorModuleType;
            if (sensorModuleStrain != null)
            {
                var commonSettings = sensorModuleStrain.BaseSensorModule.Blob.Container.GetCommonAppSettings();
                if (commonSettings != null)
                    return commonSettings;
            }

            return this.Client.ConnectedSensorModules.Values.Select(sm => sm.Blob.Container.GetCommonAppSettings()).Where(cas => cas != null).FirstOrDefault()
                    ?? DefaultBlobs.CreateCommonAppSettings();
        }
        #endregion

        #region Tool specific
        /// <summary>
        /// Uses 128 samples, a step tolerance of 10.0 and a minimum R-squared of 0.999; the
        /// overload below takes these as arguments.
        /// </summary>
        public DeflectionCalibrator StartDeflectionCalibration()
        {
            var sampleCount = 128;
            var stepTolerance = 10.0;
            var minimumRsquared = 0.999;
            return new DeflectionCalibrator(this.strainSensorModule, sampleCount, stepTolerance, minimumRsquared, this.Processing.Deflection);
        }

        public DeflectionCalibrator StartDeflectionCalibration(int sampleCount, double stepTolerance, double minimumRsquared)
        {
            return new DeflectionCalibrator(this.strainSensorModule, sampleCount, stepTolerance, minimumRsquared, this.Processing.Deflection);
        }

        public ForceCalibrator StartForceCalibration(int sampleCount, double minimumRsquared, string path = null)
        {
            var stepTolerance = 10.0;
            // The step tolerance is fixed at 10.0 here, while sample count and R-squared come from
            // the caller. The tool id and optional path are passed through to the calibrator.
            return new ForceCalibrator(this.strainSensorModule, sampleCount, stepTolerance, minimumRsquared, this.ToolId, path, this.Processing.Load);
        }

        /// <summary>
        /// Returns the LastModified of the first DeflectionX calibration set in the strain module's
        /// blob. It returns null when there is no strain module, no container, no calibration sets
        /// or no matching set.
        /// </summary>
        public DateTime? GetLastDeflectionCalibration()
        {
            ISensorModuleType sensorModuleDeflection = this.LoadAndDeflectionSource as ISensorModuleType;
            if (sensorModuleDeflection != null)
            {
                var blobContainer = sensorModuleDeflection.BaseSensorModule.Blob.Container;
                if (blobContainer == null)
                {
                    return null;
                }
                var calibrationSets = blobContainer.Calibration;
                if (calibrationSets == null)
                    return null;
                return calibrationSets.Where(cs => cs.CalibrationTypeId.GetValueOrDefault() == (int)StrainCalibrationType.DeflectionX).FirstOrDefault()?.LastModified;
            }
            return null;
        }
        #endregion

        #region CheckElectronics
        public override void Dispose()
        {
            // Only the watchdog is disposed; the client and its packet handler are left as they
            // are.
            this.Watchdog?.Dispose();
        }

        /// <summary>
        /// Asks every module that can report expected devices and keeps the largest answer. Failed
        /// answers are ignored, so the result is 0 when none succeed.
        /// </summary>
        private async Task<int> GetMaxNumberOfConnectedDevicesAsync()
        {
            int maxNumberOfConnectedDevices = 0;

            var sensorModules = this.Client.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is IExpectedDevices).ToArray();
            foreach (var sensorModule in sensorModules)
            {
                var response = await ((IExpectedDevices)sensorModule.SpecificSensorModule).GetExpectedNumberOfConnectedDevicesAsync();
                if (response.IsSuccessful)
                {
                    maxNumberOfConnectedDevices = Math.Max(maxNumberOfConnectedDevices, (int)response.Value);
                }
            }

            return maxNumberOfConnectedDevices;
        }

        /// <summary>
        /// Compares how many devices are expected with how many are connected. A shortfall first
        /// triggers a power cycle of external peripherals. If the state is not Ok afterwards, the
        /// missing-firmware check runs.
        /// </summary>
        public override async Task<CheckElectronicsResult> CheckElectronicsAsync(CancellationToken cancellationToken)
        {
            CheckSilentToolsElectronicsResult checkElectronicsResult = new CheckSilentToolsElectronicsResult();

            int maxNumberOfConnectedDevices = await GetMaxNumberOfConnectedDevicesAsync();
            var sensorModules = this.Client.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is IExpectedDevices).ToArray();
            // Zero means no module reported an expected count, which is treated as having no
            // sensors at all.
            if (maxNumberOfConnectedDevices == 0)
            {
                checkElectronicsResult.State = ElectronicsState.NoSensors;
            }
            else if (sensorModules.Length < maxNumberOfConnectedDevices)
            {
                bool isMissingSensors = true;

                // Toggle VCC for external peripherals
                var rootSensor = this.Client.GetRootSensorModule();
                // Only a root module that is a parent node can power-cycle peripherals. For any
                // other root, isMissingSensors stays true.
                switch (rootSensor.SpecificSensorModule)
                {
                    case IParentNode parentNode:
                        // restart peripherals
                        if (await parentNode.TurnOffExternalPowerAsync() == 0)
                        {
                            // Power stays off for 250 ms and is given three seconds after
                            // switching on before the device list is refreshed. Both waits can be
                            // cancelled.
                            await Task.Delay(250, cancellationToken);
                            if (await (parentNode).TurnOnExternalPowerAsync() == 0)
                            {
                                await Task.Delay(3000, cancellationToken);
                                await rootSensor.UpdateConnectedDevicesAsync();

                                // Re-read after toggling power
                                sensorModules = this.Client.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is IExpectedDevices).ToArray();
                                // Example: three devices expected, two found. After the power
                                // cycle, if three modules now report expected devices, the missing
                                // state is cleared.
                                if (this.Client.ConnectedSensorModules.Values.Count(sm => sm.SpecificSensorModule is IExpectedDevices) == maxNumberOfConnectedDevices)
                                {
                                    isMissingSensors = false;
                                }

                            }
                        }
                        break;
                }

                if (isMissingSensors)
                {
                    checkElectronicsResult.State = ElectronicsState.MissingSensors;
                }
            }

            // Check missing firmware
            if (checkElectronicsResult.State != ElectronicsState.Ok)
            {
                // Only a result where microcontrollers are reachable without matching connected
                // modules changes the state, to MissingFirmware; other outcomes leave the earlier
                // state.
                MissingFirmwareResult missingFirmwareResult = await CheckMissingFirmwareAsync(cancellationToken);
                switch (missingFirmwareResult.State)
                {
                    case MissingFirmwareState.MicrocontrollersAvailable:
                        {
                            checkElectronicsResult.State = ElectronicsState.MissingFirmware;
                            checkElectronicsResult.MissingFirmwares = missingFirmwareResult;
                            break;
                        }
                }
            }

            return checkElectronicsResult;
        }

        /// <summary>
        /// Asks the root parent node for the GUID on each port. Ports that answered without error
        /// but whose GUID belongs to no connected module count as missing firmware.
        /// </summary>
        private async Task<MissingFirmwareResult> CheckMissingFirmwareAsync(CancellationToken cancellationToken = default)
        {
            MissingFirmwareResult missingFirmwareResult = new MissingFirmwareResult();

            // Get connected microcontroller guids
            IEnumerable<Guid> availableMicrocontrollerGuids = this.Client.ConnectedSensorModules.Values.Select(sm => sm.Information.GUID);

            // Get all guid form root node
            if (this.Client.ConnectedSensorModules.TryGetValue(this.Client.RootNodeAddress, out var sensorModule))
            {
                if (sensorModule.SpecificSensorModule is IParentNode parentNode)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var portGuids = await parentNode.GetGuidFromAllPortsAsync();

                    // Check missing firmware
                    missingFirmwareResult.MissingFirmwareGuids =
                        portGuids.Where(guidResponse => guidResponse.ResultErrorCode == GuidFromPortErrorCode.NoErrors && !availableMicrocontrollerGuids.Contains(guidResponse.GuidResult));

                    // MissingFirmwareGuids holds a deferred query, so it is evaluated against the
                    // connected modules at the moment it is enumerated, here and in later callers.
                    if (missingFirmwareResult.MissingFirmwareGuids.Any())
                    {
                        missingFirmwareResult.State = MissingFirmwareState.MicrocontrollersAvailable;
                    }
                }
            }

            return missingFirmwareResult;
        }

        /// <summary>
        /// Counts the missing GUIDs that have a stored snapshot file in basePath; results from
        /// other tool types give 0.
        /// </summary>
        public override int CanRestoreFirmware(CheckElectronicsResult checkElectronicsResult, string basePath)
        {
            int restoreFirmwareCount = 0;
            if (checkElectronicsResult is CheckSilentToolsElectronicsResult checkSilentToolsElectronicsResult)
            {
                foreach (var missingFirmwareGuid in checkSilentToolsElectronicsResult.MissingFirmwares.MissingFirmwareGuids)
                {
                    // The file name is the hashed form of the GUID in "D" format plus the
                    // .elsnapsm extension, the same name TryRestoreFirmwareAsync opens.
                    if (File.Exists(Path.Combine(basePath, EncryptedFile.GenerateHashedFileName(missingFirmwareGuid.GuidResult.ToString("D") + ".elsnapsm"))))
                    {
                        restoreFirmwareCount++;
                    }
                }
            }

            return restoreFirmwareCount;
        }

        /// <summary>
        /// For each missing GUID with a snapshot file, it registers a device under the root parent
        /// node, creates a module object for it, and flashes bundled firmware. GUIDs without a file
        /// are skipped without affecting the result; a failed update makes it false.
        /// </summary>
        public override async Task<bool> TryRestoreFirmwareAsync(CheckElectronicsResult checkElectronicsResult, string basePath, CancellationToken cancellationToken, string encryptionKeyInput, IProgress<double>[] progresses = null)
        {
            bool result = false;
            if (checkElectronicsResult is CheckSilentToolsElectronicsResult checkSilentToolsElectronicsResult)
            {
                result = true;
                var missingFirmwareIndex = 0;
                foreach (var missingFirmware in checkSilentToolsElectronicsResult.MissingFirmwares.MissingFirmwareGuids)
                {
                    // Load SensorModuleSnapshot if it is available
                    string path = Path.Combine(basePath, EncryptedFile.GenerateHashedFileName(missingFirmware.GuidResult.ToString("D") + ".elsnapsm"));
                    if (File.Exists(path))
                    {
                        // Derives a 16-byte IV and a 32-byte key from SHA-512 hashes of the key
                        // input with the suffixes "iv" and "key".
                        byte[] iv = SHA512.HashData(Encoding.ASCII.GetBytes(encryptionKeyInput + "iv")).Take(16).ToArray();
                        byte[] key = SHA512.HashData(Encoding.ASCII.GetBytes(encryptionKeyInput + "key")).Take(32).ToArray();

                        using (var fileStream = EncryptedFile.ReadFile(path, iv, key))
                        using (var memoryStream = new MemoryStream())
                        {
                            // The decrypted stream is copied into memory in 16 KB chunks and
                            // rewound before deserializing. Without the Seek, the deserializer
                            // would start reading at the end.
                            var byteBuffer = new byte[16384];
                            int bytesRead;
                            while ((bytesRead = await fileStream.ReadAsync(byteBuffer)) > 0)
                            {
                                memoryStream.Write(byteBuffer, 0, bytesRead);
                            }
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            // The snapshot is stored as a protobuf message with a base-128 length
                            // prefix.
                            SensorModuleSnapshot snapshot = Serializer.DeserializeWithLengthPrefix<SensorModuleSnapshot>(memoryStream, PrefixStyle.Base128);

                            if (this.Client.ConnectedSensorModules.TryGetValue(this.Client.RootNodeAddress, out var sensorModule))
                            {
                                if (sensorModule.SpecificSensorModule is IParentNode parentNode)
                                {
                                    // The device is registered at 60,000 plus its snapshot network
                                    // address; address 3 becomes 60003, and a missing address
                                    // becomes 60000.
                                    ushort deviceAddress = (ushort)(60_000 + snapshot.NetworkAddress.GetValueOrDefault());
                                    await parentNode.AddDeviceAsync(deviceAddress, snapshot.DeviceTypeId, missingFirmware.PortNumber, missingFirmware.GuidResult);
                                    var node = this.Client.ForceDiscoverNetworkNode(deviceAddress, false);

                                    var sm = new SensorModule(node);
                                    // The new module is added both to the connected-module map and
                                    // to the network node tree under that address.
                                    this.Client.ConnectedSensorModules.Add(deviceAddress, sm);
                                    this.Client.NetworkNodeTree.AddChild(node);

                                    // When the device type id has no entry in the map, the module
                                    // keeps no specific module type and no name, but its
                                    // DeviceType is still set below.
                                    if (SensorModuleTypeIdMap.IdMap.TryGetValue(snapshot.DeviceTypeId, out var sensorModuleType))
                                    {
                                        sm.SpecificSensorModule = (ISensorModuleType)Activator.CreateInstance(sensorModuleType, sm);
                                        sm.Name = sm.SpecificSensorModule.CompatibleDevices[snapshot.DeviceTypeId];
                                    }
                                    sm.Information.DeviceType = snapshot.DeviceTypeId;

                                    // Uses the progress at the same index as this GUID, or a fresh
                                    // one when no array or entry is given.
                                    if (!await sm.UpdateFirmwareToBundledAsync(progresses?[missingFirmwareIndex] ?? new Progress<double>(), cancellationToken))
                                    {
                                        result = false;
                                    }
                                }
                            }
                        }
                    }
                    // The index advances for skipped GUIDs too, so progresses stays aligned with
                    // the order of MissingFirmwareGuids.
                    missingFirmwareIndex++;
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Reads a module's blob with up to three attempts, then may replace it with a newer saved
        /// file. An empty blob becomes a new container, and the result is upgraded and calibration
        /// values applied. It returns false only when the module has no specific type or ends
        /// without a container.
        /// </summary>
        private async static Task<bool> ReadBlobAsync(ISensorModule sensorModule, CancellationToken cancellationToken, string basePath = null, string encryptionKeyInput = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Reading blob from: {0}", sensorModule.NetworkAddress);
            }

            if (sensorModule.SpecificSensorModule == null)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Could not read blob from {0} because {1} was null", sensorModule.NetworkAddress, nameof(sensorModule.SpecificSensorModule));
                }

                return false;
            }

            // Each attempt refreshes blob information, then reads and verifies the whole blob. A
            // successful read ends the loop; after three failed attempts the method continues with
            // whatever the blob holds.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var informationResponse = await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).GetBlobInformationAsync();
                cancellationToken.ThrowIfCancellationRequested();
                if (informationResponse.IsSuccessful)
                {
                    sensorModule.Blob.Information = informationResponse.Value;
                    if (Log.CheckLogLevel(LogLevel.Verbose))
                    {
                        Log.Write(LogLevel.Verbose, "Got blob information from: {0}, attempt: {1}", sensorModule.NetworkAddress, attempt);
                    }
                }

                // Special handling for Box3/Zelda  
                if (sensorModule.SpecificSensorModule is Box3Sensor || sensorModule.SpecificSensorModule is ZeldaSensor)
                {
                    // For these module types, four leading bytes that are all 0xFF or all 0x00
                    // mean the blob is empty or corrupt.
                    var firstFour = await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).GetBlobBytesAsync(0x00000000, 4); // First four bytes indicates corrupt or uninitialized blob
                    if (firstFour.IsSuccessful && firstFour.Value?.SubArray?.Length > 0)
                    {
                        // Skip reading the blob entirely, but create an empty blob because first four bytes are *ALL* FF or 00
                        if (firstFour.Value.SubArray.All(b => b == 0xFF) || firstFour.Value.SubArray.All(b => b == 0x00))
                        {
                            if (Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, "Skipped blob reading because first four bytes are all FF or 00");
                            }

                            // Use the information if available, but if the information did not contain a ByteInitValue, use the only value present in the blob for ByteInitValue.
                            byte? initValue = sensorModule.Blob.Information?.ByteInitValue;
                            if (initValue == null)
                            {
                                // Example: bytes FF FF FF FF with no ByteInitValue in the
                                // information give an init value of 0xFF.
                                initValue = firstFour.Value.SubArray[0];
                            }
                            // Without a reported BlobSize, the content is 32768 bytes, each set to
                            // the init value.
                            byte[] content = new byte[sensorModule.Blob.Information?.BlobSize ?? 32768];
                            content.Populate(initValue.Value);

                            sensorModule.Blob.SetUnmodifiedBytes(content);

                            // Returning here skips the file restore, the blob upgrade and the
                            // calibration update further down.
                            return true;
                        }
                    }
                }

                var result = await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).ReadAndVerifyEntireBlobAsync();
                cancellationToken.ThrowIfCancellationRequested();
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "Got entire blob from: {0}, result: {1}, attempt: {2}", sensorModule.NetworkAddress, result, attempt);
                }

                // A non-zero result leaves this iteration and starts the next attempt.
                if (result == 0)
                {
                    // When a container can be parsed from the bytes, reading is done.
                    if (sensorModule.Blob.TryReplaceContainer())
                    {
                        break;
                    }

                    // If no container could be read from the blob, convert it from the old protocol format.
                    var container = sensorModule.Blob.GetUnmodifiedBytes();
                    try
                    {

                        // Only Box1 and Box2 modules are converted from the old format; for other
                        // types the loop still ends here without setting a container.
                        switch (sensorModule.SpecificSensorModule)
                        {
                            case Box1Sensor box1:
                                sensorModule.Blob.Container = OldBlobConverter.ConvertToBlobContainerBox1(container);
                                break;
                            case Box2Sensor box2:
                                sensorModule.Blob.Container = OldBlobConverter.ConvertToBlobContainerBox2(container);
                                break;
                        }
                        break;
                    }
                    catch (ProtoException)
                    {
                        // A conversion that fails to parse is logged, and the next attempt reads
                        // the blob again.
                        if (Log.CheckLogLevel(LogLevel.Warning))
                        {
                            Log.Write(LogLevel.Warning, "Failed to read blob from: {0}, attempt: {1}", sensorModule.NetworkAddress, attempt);
                        }
                    }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // A saved blob file is only considered when a base path is given; its name is hashed
            // only when a key is given.
            if (!String.IsNullOrEmpty(basePath))
            {
                var hashedFileName = sensorModule.Information.GUID.ToString().GetBlobFileName(); // if encryptionKeyInput is not given, don't hash as someone else might want to read it as a generic protobuf file.
                if (!String.IsNullOrEmpty(encryptionKeyInput))
                {
                    hashedFileName = EncryptedFile.GenerateHashedFileName(hashedFileName);
                }
                string path = Path.Combine(basePath, hashedFileName);
                if (File.Exists(path))
                {
                    using var fileStream = File.OpenRead(path);
                    BlobContainer containerFromFile = null;
                    if (!String.IsNullOrEmpty(encryptionKeyInput))
                    {
                        // With a key, the file is decrypted before the length-prefixed protobuf
                        // container is read; without one, it is read as plain protobuf.
                        var (encryptionIv, encryptionKey) = encryptionKeyInput.GetEncryptionHash();
                        using var cryptoStream = EncryptedFile.ReadStream(fileStream, encryptionIv, encryptionKey);
                        containerFromFile = Serializer.DeserializeWithLengthPrefix<BlobContainer>(cryptoStream, PrefixStyle.Base128);
                    }
                    else
                    {
                        containerFromFile = Serializer.DeserializeWithLengthPrefix<BlobContainer>(fileStream, PrefixStyle.Base128);
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // Replace in device with saved file, decisions made after update/upgrade might not have been saved if connection was lost.
                    if ((sensorModule.Blob.Container == null && containerFromFile?.LastModified != null) || (sensorModule.Blob.Container?.LastModified < containerFromFile?.LastModified))
                    {
                        // The old date is logged as "corrupt" when the module had no container
                        // before the file replaced it.
                        var oldModified = sensorModule.Blob.Container?.LastModified?.ToString("d") ?? "corrupt";

                        // The file's container replaces the module's before the write. If the
                        // write fails, the in-memory container still comes from the file.
                        sensorModule.Blob.Container = containerFromFile;
                        if (await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).WriteAndVerifyBlobAsync() == 0)
                        {
                            if (Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, "Successfully wrote newer blob from file on: {0} ({1}). Last modified: Old: {2}, new: {3}", sensorModule.NetworkAddress, sensorModule.Name, oldModified, sensorModule.Blob.Container.LastModified);
                            }
                        }
                        else
                        {
                            if (Log.CheckLogLevel(LogLevel.Verbose))
                            {
                                Log.Write(LogLevel.Verbose, "Unsuccessfully tried to restore blob on: {0} ({1}) from file.", sensorModule.NetworkAddress, sensorModule.Name);
                            }
                        }
                    }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // An empty blob gets a fresh container, so modules that were never written still go
            // through upgrade and setup.
            if (sensorModule.Blob.IsEmpty)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Empty blob on: {0}", sensorModule.NetworkAddress);
                }

                sensorModule.Blob.Container = new BlobContainer();
            }

            // A module that ends with no container at all fails the read, and FinishSetupAsync
            // stops with Error.
            if (sensorModule.Blob.Container == null)
            {
                return false;
            }
            cancellationToken.ThrowIfCancellationRequested();

            // The version is captured before the upgrade so the log can show the old and new
            // version numbers.
            int? blobVersion = sensorModule.Blob.Container?.Version;
            if (await ToolBlobUpgrade.UpgradeBlobAsync(sensorModule, basePath, encryptionKeyInput) == 0 && Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Successfully upgraded blob on: {0} ({1}). Version {2} to {3}", sensorModule.NetworkAddress, sensorModule.Name, blobVersion, sensorModule.Blob.Container.Version);
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (sensorModule.Blob.Container?.Calibration != null)
            {
                try
                {
                    // A module whose calibration lacks entries throws IndexOutOfRangeException
                    // here; it is logged and reading still succeeds.
                    sensorModule.SpecificSensorModule.UpdateCalibrationValues();
                }
                catch (IndexOutOfRangeException)
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Missing calibration values on: {0} ({1})", sensorModule.NetworkAddress, sensorModule.Name);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads every module's blob, builds processing, and registers the watchdog jobs:
        /// resume-stream per module, sensor-missing, clock polling and queue monitoring. It also
        /// fills ToolId if unset. The watchdog itself starts later, in StartStreamAsync.
        /// </summary>
        public async override Task<ToolState> FinishSetupAsync(CancellationToken cancellationToken, string basePath = null, string encryptionKeyInput = null)
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                // The first module whose blob cannot be read ends setup with Error, leaving later
                // modules unread.
                if (!await SilentToolsPlusTool.ReadBlobAsync(sensorModule, cancellationToken, basePath, encryptionKeyInput))
                {
                    return ToolState.Error;
                }
            }
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Finished reading all blobs");
            }

            cancellationToken.ThrowIfCancellationRequested();
            this.SetupProcessing(this.Client.ConnectedSensorModules.Values);

            cancellationToken.ThrowIfCancellationRequested();
            foreach (var sensorModule in Client.ConnectedSensorModules.Values)
            {
                // Set up watchdog resume stream
                this.Watchdog.AddJob(new WatchdogResumeStreamJob(sensorModule, TimeSpan.FromSeconds(2), false));

                // The tool id is asked for only while ToolId is still empty, so the first module
                // that answers successfully sets it and later modules are not asked.
                if (string.IsNullOrEmpty(this.ToolId))
                {
                    if (sensorModule.SpecificSensorModule is IToolIdentification toolIdSensor)
                    {
                        var getToolIdResponse = await toolIdSensor.GetToolIdAsync();
                        if (getToolIdResponse.IsSuccessful)
                        {
                            this.ToolId = getToolIdResponse.Value;
                        }
                    }
                }
            }

            this.Watchdog.AddJob(new WatchdogSensorMissingJob(this, TimeSpan.FromSeconds(2), false));

            // Once per getClockPeriod, asks each parent-node module for its peripherals' clocks;
            // the answer is only logged.
            this.Watchdog.AddJob(new WatchdogJob(async (CancellationToken cancellation) =>
            {
                foreach (var sm in this.Client.ConnectedSensorModules.Values)
                {
                    var parentNode = sm.SpecificSensorModule as IParentNode;
                    if (parentNode != null)
                    {
                        var response = await parentNode.GetClockPeripheralsAsync();
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            // A value set with key 1 to A and key 2 to B is logged as "1-A, 2-B";
                            // a missing value logs an empty string.
                            Log.Write(LogLevel.Verbose, "Watchdog job: Get clock from peripherals: Success: {0}, Result: {1}", response.IsSuccessful, string.Concat(response.Value?.Select((v) => $"{v.Key}-{v.Value}, ") ?? new[] { string.Empty }).TrimEnd(", ".ToCharArray()));
                        }
                    }
                }
            }, getClockPeriod, false));

            // Every two seconds, checks how many packets wait to be sent. The tool raises an error
            // after four checks in a row above 90 packets where the queue did not shrink.
            this.Watchdog.AddJob(new WatchdogJob((CancellationToken _) =>
            {
                int packetQueueCount = this.Client.PacketHandler.OutgoingPacketsCount;

                if (Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Checking outgoing packet queue length: {0}", packetQueueCount);

                if (packetQueueCount > 90)
                {
                    // Example: counts 95, 100, 100 and 120 raise the counter to 4 and trigger the
                    // error. A drop such as 95 then 93 leaves the counter unchanged rather than
                    // resetting it.
                    if (this.lastOutgoingPacketQueueCount <= packetQueueCount)
                    {
                        this.numberOfConsecutivePacketQueueChecksExeedingLimit++;
                    }

                    if (Log.CheckLogLevel(LogLevel.Warning))
                        Log.Write(LogLevel.Warning, "Outgoing packets queue length: {0}, last check queue length: {1}, number of consecutive exceeding checks: {2}",
                            packetQueueCount, this.lastOutgoingPacketQueueCount, numberOfConsecutivePacketQueueChecksExeedingLimit);

                    if (this.numberOfConsecutivePacketQueueChecksExeedingLimit >= 4)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                            Log.Write(LogLevel.Error, "Disconnecting because of long outgoing packets queue length: {0}", packetQueueCount);
                        // The counter is reset before raising the error, so the next trigger needs
                        // another four such checks.
                        this.numberOfConsecutivePacketQueueChecksExeedingLimit = 0;

                        this.OnToolError();
                    }
                }
                else if (packetQueueCount > 20)
                {
                    // Below the limit, every branch resets the counter, so only consecutive checks
                    // above 90 count.
                    this.numberOfConsecutivePacketQueueChecksExeedingLimit = 0;

                    if (Log.CheckLogLevel(LogLevel.Warning))
                        Log.Write(LogLevel.Warning, "Outgoing packets queue length: {0}", packetQueueCount);
                }
                else if (packetQueueCount > 5)
                {
                    this.numberOfConsecutivePacketQueueChecksExeedingLimit = 0;

                    if (Log.CheckLogLevel(LogLevel.Verbose))
                        Log.Write(LogLevel.Verbose, "Outgoing packets queue length: {0}", packetQueueCount);
                }
                else
                {
                    this.numberOfConsecutivePacketQueueChecksExeedingLimit = 0;
                }

                // Stored for every check, so the next check compares against the latest count.
                this.lastOutgoingPacketQueueCount = packetQueueCount;
            }, TimeSpan.FromSeconds(2), false));

            return ToolState.Ready;
        }

        /// <summary>
        /// Unlike the tool-name methods, reads tool ids without pausing streaming. It returns the
        /// first module's id, or an empty string when no module answered or the first had no value.
        /// </summary>
        public override async Task<string> GetSerialNumberAsync()
        {
            var tasks = new Dictionary<ushort, Task<ValueResponse<string>>>();
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values.Where(t => t.SpecificSensorModule is IToolIdentification))
            {
                tasks.Add(sensorModule.NetworkAddress, (sensorModule.SpecificSensorModule as IToolIdentification).GetToolIdAsync());
            }
            await Task.WhenAll(tasks.Values);
            foreach (var task in tasks)
            {
                if (!task.Value.Result.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "GetToolId, sensorModule {0}: {1}", task.Key, task.Value.Result.ErrorDescription);
                }
            }

            var toolIds = tasks.Values.Select(t => t.Result.Value).ToList();

            if (toolIds.Distinct().Count() == 1)
            {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "All connected sensor modules has the same tool ID (serial number): {0}", toolIds.First());
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Different tool ID stored in connected sensor modules:");
                }
                foreach (var task in tasks)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Address {0}: {1}", task.Key, task.Value.Result.Value);
                    }
                }
            }

            return toolIds.FirstOrDefault() ?? string.Empty;
        }

        public override async Task FirstTimeSetupAsync(CancellationToken cancellationToken, string basePath, string encryptionKeyInput, IProgress<double> progress)
        {
            // Save the sensor module snapshots in the local app folder
            var snapshot = await this.Client.CreateSnapshotAsync(progress);

            // Uses the ToolId of the first module snapshot that has one.
            var toolId = snapshot.SensorModuleSnapshots
                    .Where(s => !string.IsNullOrEmpty(s.ToolId))
                    .FirstOrDefault()?.ToolId;

            // Without a tool id, the snapshot is not written and the method returns silently apart
            // from the log.
            if (toolId == null)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Could not get tool ID from snapshots.");
                return;
            }
            await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(basePath, toolId, snapshot, encryptionKeyInput);
        }

        /// <summary>
        /// Returns true, meaning first-time setup is needed, as soon as any connected module has no
        /// stored snapshot for its GUID.
        /// </summary>
        public override async Task<bool> CheckFirstTimeSetupAsync(string basePath, string encryptionKeyInput, CancellationToken cancellationToken)
        {
            foreach (var sensorModule in Client.ConnectedSensorModules.Values)
            {
                if (await SnapshotStorageOperations.ReadEncryptedSensorModuleSnapshotFromFileAsync(basePath, sensorModule.Information.GUID, encryptionKeyInput) == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// UpdateRequired outranks UpdateSuggested and ends the scan. If an update is needed, the
        /// first battery-powered module is checked, and a failed reading or a low charge changes
        /// the result to its low-voltage variant.
        /// </summary>
        public override async Task<FirmwareState> CheckFirmwareCompatibilityAsync()
        {
            var result = FirmwareState.NoUpdateRequired;
            bool isVoltageLow = false;

            foreach (var sm in Client.ConnectedSensorModules.Values)
            {
                var state = FirmwareChecker.CheckFirmware(sm);
                if (state == FirmwareState.NoBundledFirmwareOnHost && Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Unknown sensor or no bundled FW at {0} ", sm.NetworkAddress);
                }

                if (state == FirmwareState.UpdateRequired)
                {
                    result = state;
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "New firmware required!");
                    }
                    break; // No reason to continue since an update is required anyway
                }
                else if (state == FirmwareState.UpdateSuggested)
                {
                    result = state;
                }
            }

            if (result == FirmwareState.UpdateSuggested || result == FirmwareState.UpdateRequired)
            {
                // Every branch inside the battery check breaks, so only the first module that is a
                // battery source is read.
                foreach (var sm in Client.ConnectedSensorModules.Values)
                {
                    var specificSensorModule = sm.SpecificSensorModule;
                    if (specificSensorModule is IBatterySource batterySource)
                    {
                        var response = await batterySource.GetBatteryVoltageAsync();
                        if (!response.IsSuccessful)
                        {
                            isVoltageLow = true;
                            break;
                        }
                        else if (response.Value == 0)
                        {
                            // A reading of exactly zero ends the check without marking the voltage
                            // low.
                            break;
                        }
                        else if (batterySource.CalculatePercentage(response.Value) < 0.5d)
                        {
                            // Below 0.5, as returned by CalculatePercentage, counts as low
                            // voltage.
                            isVoltageLow = true;
                            break;
                        }
                        break;
                    }
                }

                if (isVoltageLow)
                {
                    if (result == FirmwareState.UpdateSuggested)
                    {
                        result = FirmwareState.UpdateSuggestedLowVoltage;
                    }
                    else if (result == FirmwareState.UpdateRequired)
                    {
                        result = FirmwareState.UpdateRequiredLowVoltage;
                    }
                }
            }

            return result;
        }

        protected override async Task SetFirmwareUpdatePropertiesAsync(FirmwareUpdater firmwareUpdater)
        {
            var updateList = this.CreateUpdateFirmwareList();

            // Steps are "Snapshot", then the names of the modules to update in update order, then
            // "Wait".
            firmwareUpdater.Steps = updateList.Select(sm => sm.Name).ToList();
            firmwareUpdater.Steps.Insert(0, "Snapshot");
            firmwareUpdater.Steps.Add("Wait");
        }

        /// <summary>
        /// Lists modules whose firmware state is not NoUpdateRequired. Root modules go to the end
        /// and others to the front, so for children A and B and root R in enumeration order the
        /// result is B, A, R.
        /// </summary>
        private List<ISensorModule> CreateUpdateFirmwareList()
        {
            var updateModules = new List<ISensorModule>();
            foreach (var sm in Client.ConnectedSensorModules.Values)
            {
                var firmwareState = FirmwareChecker.CheckFirmware(sm);
                if (firmwareState != FirmwareState.NoUpdateRequired)
                {
                    if (sm.IsRootNode)
                    {
                        updateModules.Add(sm);
                    }
                    else
                    {
                        updateModules.Insert(0, sm);
                    }
                }
            }

            return updateModules;
        }

        #region Reboot
        public async override Task RebootAsync()
        {
            // Only the root module is rebooted, and only when it is a concrete SensorModule.
            if (this.Client.GetRootSensorModule() is SensorModule sm)
            {
                await sm.RebootAsync(false);
            }
        }
        #endregion

        /// <summary>
        /// Adds each module's own recording values, then builds one entry per property marked with
        /// RecordingValueAttribute on SensorProcessing subclasses in that assembly. Each entry is
        /// tied to the matching processing object in Processing.
        /// </summary>
        public override void PrefillAvailableRecordingValues()
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                // Create all recording sources
                this.AvailableRecordingValues.AddRange(sensorModule.GetAvaliableRecordingValues(PreRecordingBufferLength, getClockPeriod * 2));
            }

            // Create all processing recording sources
            var sensorProcessingTypes = typeof(SensorProcessing).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(SensorProcessing)));

            // Finds the marked properties, public or not; IsDefined with false ignores attributes
            // only present on inherited members.
            var recordingValueProperties = sensorProcessingTypes.SelectMany(t =>
                t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(prop => prop.IsDefined(typeof(RecordingValueAttribute), false)));

            foreach (var recordingValueProperty in recordingValueProperties)
            {
                var bundle = new DataSourceDescriptionBundle { };

                var attr = recordingValueProperty.GetCustomAttribute<RecordingValueAttribute>();

                var dataDescription = DataDescription.CreateNew();
                dataDescription.Description = attr.Description;
                dataDescription.Classification = attr.Classification;
                dataDescription.UnitOfMeasurement = attr.UnitOfMeasurement;
                dataDescription.DataTypeId = attr.DataTypeId;
                dataDescription.SensorIndex = attr.SensorIndex;
                dataDescription.ClockSourceType = attr.ClockSourceType;

                // Finds the SilentToolsProcessing property whose type equals the declaring type;
                // its value is null when SetupProcessing has not assigned that processing.
                var currentProcessingType = typeof(SilentToolsProcessing).GetProperties().Where(p => p.PropertyType == recordingValueProperty.DeclaringType).FirstOrDefault();
                var currentProcessing = currentProcessingType?.GetValue(this.Processing);

                // The recording source is created only on the first access to Value, so reading
                // the property is deferred until then.
                bundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource(recordingValueProperty.GetValue(currentProcessing) as ISingleDataSource, dataDescription, PreRecordingBufferLength));
                // Only processing objects that implement ISensorInputSource are added; a null
                // processing fails this test and is skipped.
                if (currentProcessing is ISensorInputSource sensorInputSource)
                {
                    // Lists the GUIDs of the sensor modules that feed the processing; the list is
                    // set only when there is at least one.
                    var ids = sensorInputSource.InputSource.Where(p => p is ISensorModuleType).Select(r => ((ISensorModuleType)r).BaseSensorModule.Information.GUID.ToString()).ToList();
                    if (ids.Count > 0)
                        dataDescription.ElectronicSourceDeviceIds = ids;
                    bundle.Description = dataDescription;
                    this.AvailableRecordingValues.Add(bundle);
                }
            }
        }

        protected override void AddSpecificMetadataToDataModel(BrameNiaDataModel dataModel)
        {
            this.Client.AddMetadataToDataModel(dataModel);
        }

        public override IEnumerable<Guid> GetRecordingValueGuids()
        {
            return RecordingValueGuids;
        }

        /// <summary>
        /// Reading DataSource.Value creates each bundle's lazy recording source, so the loop
        /// creates every source at this point.
        /// </summary>
        public override void InitiateRecordingBuffer()
        {
            foreach (var bundle in this.GetRecordingValues())
            {
                var recordingSource = bundle.DataSource.Value;

                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "Started prefilling buffer for: {0}, with buffer length of: {1}", bundle.Description.Description, recordingSource.BufferLength);
                }
            }
        }

        /// <summary>
        /// Starts automatic triggering of strain offsets - must be stopped if not needed. <para/>
        /// Tool-level, also uses external information about in-cut probability to trigger extra updates
        /// </summary>
        public override void StartStrainOffsetTriggering()
        {
            // Runs only when load pre-processing exists, and uses the negated in-cut output, so
            // offsets are triggered while the tool is out of cut. Processing.InCut is set by
            // SetupProcessing.
            if (this.Processing.Load?.PreProcessing != null)
                StartStrainOffsetTriggering(this.Processing.Load.PreProcessing, this.Processing.InCut.OutputInCut.Select(ic => !ic));
        }
    }
}
