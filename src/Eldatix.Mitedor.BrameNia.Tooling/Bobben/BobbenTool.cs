/*
 * Drives a tool made of one or more sensor modules through a BrameNiaNetworkClient.
 * InitializeAsync starts the packet handler and discovers modules. FinishSetupAsync then gets each
 * module's blob container ready by reading it from the module, restoring it from a file, upgrading
 * it, replacing it with a newer file copy and applying calibration. After that it sets up
 * processing and adds one watchdog job per module. StartStreamAsync starts the module streams and
 * only then the watchdog. Firmware updates save an optional snapshot, update out-of-date modules
 * with the root module last, reboot the root and wait a fixed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProtoBuf;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Watchdog;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Bobben;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Protocols;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Bobben
{
    public class BobbenTool : Tool, IRDMivelinProtocolTool
    {
        /// <summary>
        /// Type id handed to the base class by the private constructor, so every instance reports
        /// this same id.
        /// </summary>
        public const string ToolTypeIdString = "53eb5615-ab92-409a-8812-c04c9622cebc";

        /// <summary>
        /// Builds its own client over the two streams; the packet handler is not started here, and
        /// InitializeAsync starts it when its state is not Running.
        /// </summary>
        public BobbenTool(Stream inputStream, Stream outputStream) : this()
        {
            var client = new BrameNiaNetworkClient();
            var packetHandler = new StreamPacketHandler(inputStream, outputStream);
            client.PacketHandler = packetHandler;
            this.Client = client;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BobbenTool" /> class.
        /// </summary>
        /// <param name="client">The <see cref="BrameNiaNetworkClient" /> used as the communication layer.</param>
        public BobbenTool(BrameNiaNetworkClient client) : this()
        {
            // A null client fails here at construction rather than on the first call that uses
            // Client.
            this.Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Static, so all instances share it; GetRecordingValueGuids returns this same sequence.
        /// </summary>
        public static IEnumerable<Guid> RecordingValueGuids { get; } = new[]
        {
            Guid.Parse("41b00061-2d9e-4438-8f6a-1491d6f12611"),
            Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c")
        };

        /// <summary>
        /// One watchdog per instance: FinishSetupAsync adds its jobs, StartStreamAsync starts it
        /// and Dispose disposes it.
        /// </summary>
        public WatchdogJobHandler Watchdog { get; } = new WatchdogJobHandler(TimeSpan.FromSeconds(2));

        public BobbenProcessing Processing { get; } = new BobbenProcessing();

        /// <summary>
        /// Only the constructors assign this, so every instance method works against one client for
        /// the instance's whole lifetime.
        /// </summary>
        internal BrameNiaNetworkClient Client { get; private set; }

        /// <summary>
        /// Exposes the internal client through the interface without making it public on the class.
        /// </summary>
        BrameNiaNetworkClient IRDMivelinProtocolTool.Client => this.Client;

        /// <summary>
        /// Both public constructors chain here, so the base always receives the parsed
        /// ToolTypeIdString before Client is set.
        /// </summary>
        private BobbenTool() : base(Guid.Parse(ToolTypeIdString))
        {
        }

        /// <summary>
        /// Only the root module is checked, and the check runs synchronously before being wrapped
        /// in a completed task.
        /// </summary>
        public override Task<FirmwareState> CheckFirmwareCompatibilityAsync()
        {
            return Task.FromResult(FirmwareChecker.CheckFirmware(this.Client.GetRootSensorModule()));
        }

        /// <summary>
        /// Returns true as soon as any connected module has no snapshot file readable with this key
        /// for its GUID. It returns false when all modules have one, and also when no modules are
        /// connected.
        /// </summary>
        public override async Task<bool> CheckFirstTimeSetupAsync(string basePath, string encryptionKeyInput, CancellationToken cancellationToken)
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                if (await SnapshotStorageOperations.ReadEncryptedSensorModuleSnapshotFromFileAsync(basePath,
                    sensorModule.Information.GUID, encryptionKeyInput) == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the watchdog is released here; the client and its packet handler are not disposed
        /// by this method.
        /// </summary>
        public override void Dispose()
        {
            this.Watchdog?.Dispose();
        }

        /// <summary>
        /// Handles modules one at a time. An Error return leaves later modules unprocessed, skips
        /// SetupProcessing and adds no watchdog jobs, so Ready means every module ended with a
        /// container.
        /// </summary>
        public override async Task<ToolState> FinishSetupAsync(
            CancellationToken cancellationToken,
            string basePath = null,
            string encryptionKeyInput = null)
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                if (Log.CheckLogLevel(LogLevel.Verbose)) Log.Write(LogLevel.Verbose, "Reading blob from: {0}", sensorModule.NetworkAddress);

                // Read the blob from the sensor module.
                // Add retries if we fail theese tools should not have this problem as they are initiates at the factory!
                for (var attempts = 0; attempts < 3; attempts++)
                {
                    var blobDataResult = await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).GetBlobInformationAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    if (blobDataResult.IsSuccessful)
                    {
                        sensorModule.Blob.Information = blobDataResult.Value;
                        if (Log.CheckLogLevel(LogLevel.Verbose)) Log.Write(LogLevel.Verbose, "Read blob information from: {0}, attempt: {1}", sensorModule.NetworkAddress, attempts);
                    }

                    var readBlobResult = await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).ReadAndVerifyEntireBlobAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    if (Log.CheckLogLevel(LogLevel.Verbose)) Log.Write(LogLevel.Verbose, "Blob read from: {0}, result: {1}, attempt: {2}", sensorModule.NetworkAddress, readBlobResult, attempts);
                    // 0 is the success code here. After the container is replaced, an empty blob
                    // is swapped for a new BlobContainer so the steps below always have a
                    // container to work on.
                    if (readBlobResult == 0)
                    {
                        sensorModule.Blob.TryReplaceContainer();
                        if (sensorModule.Blob.IsEmpty)
                        {
                            if (Log.CheckLogLevel(LogLevel.Debug))
                            {
                                Log.Write(LogLevel.Debug, "Empty blob on: {0}", sensorModule.NetworkAddress);
                            }

                            sensorModule.Blob.Container = new BlobContainer();
                        }
                        break;
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Restore path, used only when no container came from the module. Without a
                // basePath this is an error. With a basePath but no file, the check below returns
                // Error.
                if (sensorModule.Blob.Container is null)
                {
                    if (!string.IsNullOrEmpty(basePath))
                    {
                        // This restore reads <GUID>.blob unencrypted with a Base128 length prefix,
                        // even when an encryption key is given. The merge step below uses
                        // GetBlobFileName and a hashed name instead.
                        string filePath = Path.Combine(basePath, $"{sensorModule.Information.GUID}.blob");
                        if (File.Exists(filePath))
                        {
                            using var fs = File.OpenRead(filePath);
                            var container = Serializer.DeserializeWithLengthPrefix<BlobContainer>(fs, PrefixStyle.Base128);
                            sensorModule.Blob.Container = container;
                            // The restored container is written back to the module; if that write
                            // fails, setup stops with Error.
                            if (await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).WriteAndVerifyBlobAsync() == 0)
                            {
                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                    Log.Write(LogLevel.Debug,
                                        "Successfully restored corrupt blob from file on: {0} ({1}). Last modified: {2}",
                                        sensorModule.NetworkAddress, sensorModule.Name,
                                        sensorModule.Blob.Container.LastModified);
                                }
                            }
                            else
                            {
                                return ToolState.Error;
                            }
                        }
                    }
                    else
                    {
                        return ToolState.Error;
                    }
                }

                // Catches the case where a basePath was given but no restore file existed.
                if (sensorModule.Blob.Container is null)
                {
                    return ToolState.Error;
                }

                cancellationToken.ThrowIfCancellationRequested();
                //Upgrade if needed
                var oldBlobVersion = sensorModule.Blob.Container.Version;
                var blobUpgradeResult = await ToolBlobUpgrade.UpgradeBlobAsync(sensorModule, basePath, encryptionKeyInput);
                if (blobUpgradeResult == 0 && Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Successfully upgraded blob on: {0} ({1}). Version {2} to {3}", sensorModule.NetworkAddress, sensorModule.Name, oldBlobVersion, sensorModule.Blob.Container.Version);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Merge the blob with an newer file in the path, if needed
                if (!string.IsNullOrEmpty(basePath))
                {
                    // With a key, the file name is hashed and the content decrypted using hashes
                    // derived from the key; without one, a plain length-prefixed file is read.
                    var fileName = sensorModule.Information.GUID.ToString().GetBlobFileName();
                    if (!string.IsNullOrEmpty(encryptionKeyInput))
                    {
                        fileName = EncryptedFile.GenerateHashedFileName(fileName);
                    }

                    var filePath = Path.Combine(basePath, fileName);
                    if (File.Exists(filePath))
                    {
                        using var fs = File.OpenRead(filePath);
                        BlobContainer container = null;
                        if (!string.IsNullOrEmpty(encryptionKeyInput))
                        {
                            var (encryptionKeyHash, initializationVectorHash) = SensorExtensions.GetEncryptionHash(encryptionKeyInput);
                            using (var cryptoStream = EncryptedFile.ReadStream(fs, encryptionKeyHash,
                                initializationVectorHash))
                            {
                                container = Serializer.DeserializeWithLengthPrefix<BlobContainer>(cryptoStream, PrefixStyle.Base128);
                            }
                        }
                        else
                        {
                            container = Serializer.DeserializeWithLengthPrefix<BlobContainer>(fs, PrefixStyle.Base128);
                        }

                        // A missing LastModified counts as the type's default, so a file with any
                        // timestamp wins over a module blob without one. Equal timestamps keep the
                        // module's copy.
                        if (sensorModule.Blob.Container.LastModified.GetValueOrDefault() < container!.LastModified.GetValueOrDefault())
                        {
                            var oldBlobLastModified = sensorModule.Blob.Container.LastModified;
                            sensorModule.Blob.Container = container;
                            // The in-memory container is already replaced before the write; a
                            // failed write only suppresses the log and does not fail setup.
                            if (await ((IBlobSpecialOperations)sensorModule.SpecificSensorModule).WriteAndVerifyBlobAsync() == 0 && Log.CheckLogLevel(LogLevel.Debug))
                                Log.Write(LogLevel.Debug, "Successfully wrote newer blob from file on: {0} ({1}). Last modified: Old: {2}, new: {3}", sensorModule.NetworkAddress, sensorModule.Name, oldBlobLastModified, sensorModule.Blob.Container.LastModified);
                        }
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Update sensor values
                if (sensorModule.Blob.Container?.Calibration != null)
                {
                    try
                    {
                        sensorModule.SpecificSensorModule.UpdateCalibrationValues();
                    }
                    catch (IndexOutOfRangeException)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Missing calibration values on: {0} ({1})", sensorModule.NetworkAddress, sensorModule.Name);
                        }
                    }
                }
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Finished reading all blobs");
            }

            // Runs after every module has its blob. An `as` cast yields a null source if the root
            // module is not an IAccelerometerSource.
            SetupProcessing();

            // Prepare the tool to be able recover from sudden communications errors.
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
                this.Watchdog.AddJob(new WatchdogResumeStreamJob(sensorModule, TimeSpan.FromSeconds(2)));

            return ToolState.Ready;
        }

        private void SetupProcessing()
        {
            this.Processing.ToolLevelAngle = new ToolLevelProcessing(this.Client.GetRootSensorModule().SpecificSensorModule as IAccelerometerSource);
        }

        /// <summary>
        /// The tool id comes from the first module snapshot with a non-empty ToolId, or null if
        /// none has one, and names the encrypted snapshot file under basePath.
        /// </summary>
        public override async Task FirstTimeSetupAsync(CancellationToken cancellationToken, string basePath, string encryptionKeyInput, IProgress<double> progress)
        {
            var snapshot = await this.Client.CreateSnapshotAsync(progress);
            var toolId = snapshot.SensorModuleSnapshots.Where(s => !String.IsNullOrEmpty(s.ToolId)).FirstOrDefault()?.ToolId;
            await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(basePath, toolId, snapshot, encryptionKeyInput);
        }

        /// <summary>
        /// Keyed by DeviceType; two modules with the same DeviceType make Dictionary.Add throw an
        /// ArgumentException.
        /// </summary>
        public override Dictionary<string, string> GetFirmwareVersions()
        {
            Dictionary<string, string> firmwareVersions = new Dictionary<string, string>();
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                firmwareVersions.Add(sensorModule.Information.DeviceType, sensorModule.Information.FirmwareVersion.Version.ToString());
            }
            return firmwareVersions;
        }

        public override IEnumerable<Guid> GetRecordingValueGuids()
        {
            return RecordingValueGuids;
        }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        /// <returns>The serial number.</returns>
        public override async Task<string> GetSerialNumberAsync()
        {
            // Only the root module is asked. A root without IToolIdentification, a failed call or
            // a null value all give an empty string.
            if (this.Client.GetRootSensorModule().SpecificSensorModule is IToolIdentification identification)
            {
                var result = await identification.GetToolIdAsync();
                if(result.IsSuccessful)
                    return result.Value ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the name of the tool.
        /// </summary>
        /// <returns>The tool name.</returns>
        public override async Task<string> GetToolNameAsync()
        {
            // Any failure or null value falls back to DeviceName, so callers always get a name.
            if (this.Client.GetRootSensorModule().SpecificSensorModule is IToolIdentification identification)
            {
                var result = await identification.GetToolNameAsync();
                if (result.IsSuccessful)
                    return result.Value ?? this.DeviceName;
            }

            return this.DeviceName;
        }

        /// <summary>
        /// Starting only when not Running lets this be called again without restarting the handler.
        /// </summary>
        public override async Task<ToolState> InitializeAsync(CancellationToken cancellationToken)
        {
            if(Client.PacketHandler.State != StreamPacketHandlerState.Running)
                await Client.PacketHandler.StartAsync();
            cancellationToken.ThrowIfCancellationRequested();
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Setting up Bobben tool, discovering sensor modules.");
            }

            await this.Client.InitializeAsync();
            cancellationToken.ThrowIfCancellationRequested();
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Sensor modules discovered: {0}", this.Client.ConnectedSensorModules.Count);
            }

            // With no modules discovered, later steps would have nothing to work on, so this is
            // reported as Error.
            if (this.Client.ConnectedSensorModules.Count == 0)
            {
                return ToolState.Error;
            }

            return ToolState.Initialized;
        }

        /// <summary>
        /// Saves the tool name to tool
        /// </summary>
        /// <param name="toolName">Tool Name</param>
        public override async Task SaveToolNameAsync(string toolName)
        {
            // The pending value is null when the name is unchanged, otherwise the new name. It is
            // recorded before the device write and whatever that write's outcome; the write result
            // is only logged.
            PendingNameDataSource.AddData(toolName == ToolName ? null : toolName);
            if (this.Client.GetRootSensorModule().SpecificSensorModule is IToolIdentification identification)
            {
                var result = await identification.SetToolNameAsync(toolName);
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Set tool name: {0}, Success: {1}", toolName, result.IsSuccessful);
            }
        }

        protected override void AddSpecificMetadataToDataModel(BrameNiaDataModel dataModel)
        {
            Client.AddMetadataToDataModel(dataModel);
        }

        protected override async Task SetFirmwareUpdatePropertiesAsync(FirmwareUpdater firmwareUpdater)
        {
            // Builds the steps in the order Snapshot, device name, Wait; for example DeviceName
            // "T1" gives ["Snapshot", "T1", "Wait"].
            firmwareUpdater.Steps = new List<string> { this.DeviceName };
            firmwareUpdater.Steps.Insert(0, "Snapshot");
            firmwareUpdater.Steps.Add("Wait");
        }

        /// <summary>
        /// Creates a list of sensor modules that needs firmwareUpdate.
        /// </summary>
        /// <returns>A list of sensor modules that needs firmwareUpdate.</returns>
        private List<ISensorModule> CreateUpdateFirmwareList()
        {
            // Modules already up to date are skipped. The root module is appended and the others
            // are inserted at the front, so the root comes last. For example, root A with modules
            // B and C, enumerated A, B, C, gives C, B, A.
            List<ISensorModule> updateFirmwareList = new();
            foreach (var sensorModule in Client.ConnectedSensorModules.Values)
            {
                if (FirmwareChecker.CheckFirmware(sensorModule) == FirmwareState.UpToDate)
                {
                    continue;
                }

                if (sensorModule.IsRootNode)
                {
                    updateFirmwareList.Add(sensorModule);
                    continue;
                }

                updateFirmwareList.Insert(0, sensorModule);
            }
            return updateFirmwareList;
        }

        protected internal override async Task<bool> UpdateFirmwareToBundledAsync(
            FirmwareUpdater firmwareUpdater,
            CancellationToken cancellationToken,
            string encryptionKeyInput,
            IProgress<double> currentProgress = null,
            IProgress<double> totalProgress = null)
        {
            var updateModules = CreateUpdateFirmwareList();
            // One step per module plus the wait phase, plus one more below if a snapshot is saved.
            // Example: two modules with a LocalAppFolder give 4 steps: snapshot 0, modules 1 and
            // 2, wait 3.
            var numberOfSteps = updateModules.Count + 1;
            var i = 0;

            if (!string.IsNullOrWhiteSpace(firmwareUpdater.LocalAppFolder))
            {
                numberOfSteps++;
                // The lambda reads numberOfSteps when it runs, after the increment above, so the
                // snapshot fills the first 1/numberOfSteps of the total.
                var snapshotProgress = new Progress<double>(progressValue =>
                {
                    currentProgress?.Report(progressValue);
                    totalProgress?.Report(progressValue / numberOfSteps);
                });
                var snapshot = await Client.CreateSnapshotAsync(snapshotProgress);
                var toolId = snapshot.SensorModuleSnapshots.Where(s => !String.IsNullOrEmpty(s.ToolId)).FirstOrDefault()?.ToolId;
                await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(firmwareUpdater.LocalAppFolder, toolId, snapshot, encryptionKeyInput);
                i++;
            }

            var isFirmwareUpdateSuccess = true;
            foreach (var updateModule in updateModules)
            {
                firmwareUpdater.CurrentStep = i;
                // We need to capture here otherwise the func will close every reference
                var localIndex = i;
                var updateProgress = new Progress<double>(progressValue =>
                {
                    currentProgress?.Report(progressValue);
                    totalProgress?.Report((localIndex + progressValue) / numberOfSteps);
                });
                await Task.Delay(1000);
                // A failed module is recorded, but the loop still updates the remaining modules
                // and the reboot below still happens.
                if (!await updateModule.UpdateFirmwareToBundledAsync(updateProgress, cancellationToken))
                {
                    isFirmwareUpdateSuccess = false;
                }

                i++;
            }

            // The wait lasts 50 × 100 ms = 5 s. Here i equals numberOfSteps − 1, so the final
            // Report(1) brings the total to exactly 1.
            await RebootAsync();
            //Reboot has no feedback in the Bobben case but we need to wait to let the tool reboot.
            firmwareUpdater.CurrentStep = i;
            IProgress<double> wProgress = new Progress<double>(progressValue =>
            {
                currentProgress?.Report(progressValue);
                totalProgress?.Report((i + progressValue) / numberOfSteps);
            });
            var numberOfWaitingSteps = 50;
            for (var step = 0; step < numberOfWaitingSteps; step++)
            {
                await Task.Delay(100);
                wProgress.Report((double)step / numberOfWaitingSteps);
            }

            wProgress.Report(1);

            return isFirmwareUpdateSuccess;
        }

        public override async Task RebootAsync()
        {
            // Acts only when the root module is a SensorModule; otherwise the call does nothing.
            if (this.Client.GetRootSensorModule() is SensorModule sensorModule)
            {
                await sensorModule.RebootAsync(false);
            }
        }

        public override async Task StartStreamAsync(CancellationToken cancellationToken)
        {
            // Modules start one after another. A cancellation after one start leaves the earlier
            // modules streaming and the watchdog not started.
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                await sensorModule.StartStreamAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Started only after every stream has started, so its jobs never run before the
            // streams are up.
            this.Watchdog.Start();
        }

        public override async Task StopStreamAsync()
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                // A failed stop is logged, not thrown, and the remaining modules are still
                // stopped.
                var response = await sensorModule.StopStreamAsync();
                if (!response.IsSuccessful && Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "StopStream sensorModule{0}: {1}", sensorModule.Name, response.ErrorDescription);
                }
            }
        }

        public async Task SetColorAsync(byte r, byte g, byte b)
        {
            // Null-conditional on both Client and the root, so this does nothing when either is
            // missing or the root is not a BobbenSensor.
            var rootNode = Client?.GetRootSensorModule()?.SpecificSensorModule as BobbenSensor;
            if (rootNode != null)
            {
                await rootNode.SetLedColorAsync(r, g, b);
            }
        }

        public override void PrefillAvailableRecordingValues()
        {
            foreach (var sensorModule in this.Client.ConnectedSensorModules.Values)
            {
                // Appends in module order; the collection is not cleared first.
                AvailableRecordingValues.AddRange(sensorModule.GetAvaliableRecordingValues());
            }
        }
    }
}
