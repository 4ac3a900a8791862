/*
 * Drives one tool that has a single Jalvono sensor module behind a network client, from connecting
 * to streaming, recording, calibration and firmware update. InitializeAsync starts the packet
 * handler and discovers modules. FinishSetupAsync then loads or rebuilds the module's blob,
 * upgrades it, pushes calibration and calls SetupProcessing to build the processors stored in
 * Processing. PrefillAvailableRecordingValues, the calibrator factories and
 * StartStrainOffsetTriggering read those processors and the strain module that setup stores, so
 * they only give results after setup. The watchdog job added during setup runs only between
 * StartStreamAsync and StopStreamAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Blob.Jalvono;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Watchdog;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.Jalvono
{
	/// <summary>
	/// Talks to the device only through Client; both protocol interfaces expose that same client
	/// instance.
	/// </summary>
	public class JalvonoTool : Tool, IRDTeenessProtocolTool, IRDMivelinProtocolTool
	{
		public const string ToolTypeIdString = "ddccd7cf-a847-4b54-b228-a572166871d7";

		/// <summary>
		/// Set only in SetupProcessing; stays null until setup has found a JalvonoSensor, so the
		/// calibrator factories and LoadAndDeflectionSource depend on that call.
		/// </summary>
		private ISensorModuleType strainSensorModule;
		/// <summary>
		/// Length handed to every RecordingSource built in PrefillAvailableRecordingValues, and
		/// also the pre-recording length for the module's own recording values.
		/// </summary>
		public readonly static TimeSpan PreRecordingBufferLength = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Doubled where used, so the module's recording values get a two-minute clock period.
		/// </summary>
		private readonly static TimeSpan getClockPeriod = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Fixed recording value identifiers, with indexes 0 to 9 as labelled.
		/// GetRecordingValueGuids yields them after an optional deflection identifier.
		/// </summary>
		public static IEnumerable<Guid> RecordingValueGuids { get; } = new[]
		{
			Guid.Parse("41b00061-2d9e-4438-8f6a-1491d6f12611"), // Load X                              0
			Guid.Parse("0a579244-3b90-41db-a99d-f8e049c76f20"), // Load Y                              1
			Guid.Parse("1ac34e66-f39d-43a8-b4b9-6459eb3ebc63"), // Load Z                              2
			Guid.Parse("ef45eeef-d42c-47a2-abf9-111f337904c2"), // Load Ext                            3
			Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c"), // Deflection X                        4
			Guid.Parse("a29bd1dd-aef4-4bc1-a4de-9b4873bd9994"), // Acceleration RMS X                  5
			Guid.Parse("1c11e712-c7b1-4557-9858-a0e43e6854ec"), // Surface Quality: Vibration          6
			Guid.Parse("9c259104-e90f-4987-8ed6-cd2c5fe969b1"), // In cut                              7
			Guid.Parse("628beae8-71c0-407e-9d01-37ce25220439"), // In Cut Certainty Accelerometer      8
			Guid.Parse("de2bd201-be3b-410b-8115-82940eb51f50"), // In Cut Certainty Strain             9
		};

		/// <summary>
		/// Builds its own client around a stream packet handler, so the tool owns the whole
		/// transport when created from raw streams.
		/// </summary>
		public JalvonoTool(Stream inputStream, Stream outputStream) : this()
		{
			var packetHandler = new StreamPacketHandler(inputStream, outputStream);
			Client = new BrameNiaNetworkClient {
				PacketHandler = packetHandler
			};
		}

		/// <summary>
		/// A null client is rejected here, because every other member dereferences Client without a
		/// check.
		/// </summary>
		public JalvonoTool(BrameNiaNetworkClient client) : this()
		{
			Client = client ?? throw new ArgumentNullException(nameof(client));
		}

		/// <summary>
		/// Holds the streaming-data check job that FinishSetupAsync adds; StartStreamAsync starts
		/// it and StopStreamAsync stops it.
		/// </summary>
		public WatchdogJobHandler Watchdog { get; } = new WatchdogJobHandler(TimeSpan.FromSeconds(2), false);

		public JalvonoProcessing Processing { get; } = new JalvonoProcessing();

		/// <summary>
		/// Every public constructor chains here so the base Tool always receives the same tool type
		/// identifier.
		/// </summary>
		private JalvonoTool() : base(Guid.Parse(ToolTypeIdString))
		{
		}

		internal BrameNiaNetworkClient Client { get; private set; }

		BrameNiaNetworkClient IRDTeenessProtocolTool.Client => this.Client;

		BrameNiaNetworkClient IRDMivelinProtocolTool.Client => this.Client;

		/// <summary>
		/// Null until SetupProcessing has run, or when the stored module does not implement
		/// IStrainSource.
		/// </summary>
		public IStrainSource LoadAndDeflectionSource => strainSensorModule as IStrainSource;

		/// <summary>
		/// Computed once in FinishSetupAsync from the deflection calibration in the blob; it
		/// decides whether GetRecordingValueGuids adds the deflection identifier.
		/// </summary>
		public bool IsDeflectionCalibrated { get; private set; }

		/// <summary>
		/// Marked async but awaits nothing, so it finishes synchronously. Both checks must be
		/// UpToDate to give UpToDate. Otherwise Unknown wins over Outdated: firmware Unknown with
		/// bootloader Outdated gives Unknown, and firmware UpToDate with bootloader Outdated gives
		/// Outdated.
		/// </summary>
		public override async Task<FirmwareState> CheckFirmwareCompatibilityAsync()
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule();

			var firmwareState = FirmwareChecker.CheckFirmware(sensorModule);
			var bootloaderState = FirmwareChecker.CheckBootloader(sensorModule);
			if (firmwareState == FirmwareState.UpToDate && bootloaderState == FirmwareState.UpToDate)
			{
				return FirmwareState.UpToDate;
			}
			else if (firmwareState == FirmwareState.Unknown || bootloaderState == FirmwareState.Unknown)
			{
				return FirmwareState.Unknown;
			}
			else if (firmwareState == FirmwareState.Outdated || bootloaderState == FirmwareState.Outdated)
			{
				return FirmwareState.Outdated;
			}
			else
			{
				// Reached only when neither state is UpToDate for both, Unknown or Outdated, and
				// the result is the enum's default value.
				return default(FirmwareState);
			}
		}

		/// <summary>
		/// Returns true as soon as one connected module has no readable encrypted snapshot under
		/// basePath. It returns false when all have one, or when no module is connected.
		/// </summary>
		public override async Task<bool> CheckFirstTimeSetupAsync(string basePath, string encryptionKeyInput, CancellationToken cancellationToken)
		{
			foreach (var sensorModule in Client.ConnectedSensorModules.Values)
			{
				var snapshot = await SnapshotStorageOperations.ReadEncryptedSensorModuleSnapshotFromFileAsync(basePath, sensorModule.Information.GUID, encryptionKeyInput);
				if (snapshot == null)
				{
					// Not found, need a snapshot
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uses fixed settings: 128 samples, step tolerance 10 and a minimum R² of 0.999. It needs
		/// SetupProcessing to have set strainSensorModule and Processing.Deflection first.
		/// </summary>
		public DeflectionCalibrator StartDeflectionCalibration()
		{
			return new DeflectionCalibrator(strainSensorModule, 128, 10, 0.999, Processing.Deflection);
		}

		/// <summary>
		/// Step tolerance is fixed at 10 here. The ToolId passed is whatever FinishSetupAsync read,
		/// and may still be empty.
		/// </summary>
		public ForceCalibrator StartForceCalibration(int sampleCount, double minimumRsquared, string path = null)
		{
			return new ForceCalibrator(strainSensorModule, sampleCount, 10, minimumRsquared, ToolId, path);
		}

		public DeflectionCalibrator StartDeflectionCalibration(int sampleCount, double stepTolerance, double minimumRsquared)
		{
			return new DeflectionCalibrator(strainSensorModule, sampleCount, stepTolerance, minimumRsquared, Processing.Deflection);
		}

		/// <summary>
		/// Takes the first calibration of the slope-intercept type whatever its sensor type, unlike
		/// FinishSetupAsync, which also requires the Deflection sensor type. It gives null when
		/// there is no strain module, blob, calibration list or match.
		/// </summary>
		public DateTime? GetLastDeflectionCalibration()
		{
			if (this.LoadAndDeflectionSource is ISensorModuleType sensorModule)
			{
				var blob = sensorModule.BaseSensorModule.Blob.Container;
				if (blob == null)
				{
					return null;
				}

				var calibration = blob.Calibration;
				if (calibration == null)
				{
					return null;
				}
				var calibrationInstance = calibration.FirstOrDefault(cs => cs.CalibrationTypeId == (int)CalibrationType.LinearSolveSystemSlopeIntercept);
				return calibrationInstance?.LastModified;
			}
			return null;
		}

		/// <summary>
		/// Only the watchdog is released; the client and its packet handler are left as they are.
		/// </summary>
		public override void Dispose()
		{
			Watchdog?.Dispose();
		}

		/// <summary>
		/// Order matters: stream parameters, then the blob, then its recovery, upgrade and
		/// calibration push, and only then processing setup and the watchdog job. The processors
		/// read calibration and app settings from the blob prepared here. First() throws
		/// InvalidOperationException when no connected module is a JalvonoSensor.
		/// </summary>
		public override async Task<ToolState> FinishSetupAsync(CancellationToken cancellationToken, string basePath = null, string encryptionKeyInput = null)
		{
			// There is always only one sensor module
			var sensorModule = Client.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is JalvonoSensor).First();
			var sensorModuleType = sensorModule.SpecificSensorModule;

			if (sensorModuleType is JalvonoSensor jalvonoSensor)
			{
				// Each call subscribes the handler again, so calling this method twice makes every
				// buffer reset run twice.
				jalvonoSensor.RecordingPrefillBuffersReset += Jalvono_RecordingPrefillBuffersReset;

				await sensorModule.SpecificSensorModule.ReadAndSetStartStreamParametersAsync();
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Reading blob from: {0}", sensorModule.NetworkAddress);
				}

				// Blob recovery tries, in order: the copy read from the device, a backup file
				// under basePath, the device's safe copy, and finally a freshly created default
				// blob.
				var result = await sensorModule.ReadAndSetBlobAsync();

				cancellationToken.ThrowIfCancellationRequested();

				if (sensorModule.Blob.Container == null)
				{
					if (!string.IsNullOrEmpty(basePath))
					{
						var path = Path.Combine(basePath, $"{sensorModule.Information.GUID}.blob");
						if (File.Exists(path))
						{
							try
							{
								var fileData = File.ReadAllBytes(path);
								using var stream = new MemoryStream(fileData);
								// Reads a protobuf-net message preceded by a fixed 4-byte length
								// prefix, the format the backup file is expected to hold.
								var backupContainer = Serializer.DeserializeWithLengthPrefix<BlobContainer>(stream, PrefixStyle.Fixed32);

								sensorModule.Blob.Container = backupContainer;
								// The restored container is written back to the device; a result
								// of 0 is treated as success.
								result = await sensorModule.SaveBlobAsync();
								if (result == 0 && Log.CheckLogLevel(LogLevel.Information))
								{
									Log.Write(LogLevel.Information, "Successfully restored corrupt blob from file on: {0} ({1}). Last modified: {2}", sensorModule.NetworkAddress, sensorModule.Name, sensorModule.Blob.Container.LastModified);
								}
							}
							catch (Exception e)
							{
								if (Log.CheckLogLevel(LogLevel.Warning))
								{
									Log.Write(LogLevel.Warning, "Could not serialize and save backup blob file: {0}", e.Message);
								}
							}
						}
						else
						{
							// With no backup file, the device restores its safe copy and the blob
							// is read again. The return value is not checked; the null check that
							// follows decides what happens next.
							var res = await jalvonoSensor.RestoreFileFromSafe("blob");
							result = await sensorModule.ReadAndSetBlobAsync();
						}
					}
					else
					{
						var res = await jalvonoSensor.RestoreFileFromSafe("blob");
						result = await sensorModule.ReadAndSetBlobAsync();
					}
				}

				// Last fallback: a default blob is created and saved. Setup fails only if this
				// save returns a non-zero result.
				if (sensorModule.Blob.Container == null)
				{
					sensorModule.Blob.Container = jalvonoSensor.CreateDefaultBlob();
					result = await sensorModule.SaveBlobAsync();
					if (result != 0)
					{
						return ToolState.Error;
					}
				}
			}
			cancellationToken.ThrowIfCancellationRequested();

			// Version is captured before the upgrade so the log can show both the old and the new
			// version.
			var currentVersion = sensorModule.Blob.Container.Version;
			var upgradeResult = await ToolBlobUpgrade.UpgradeBlobAsync(sensorModule, basePath, encryptionKeyInput);
			if (upgradeResult == 0 && Log.CheckLogLevel(LogLevel.Information))
			{
				Log.Write(LogLevel.Information, "Successfully upgraded blob on: {0} ({1}). Version {2} to {3}", sensorModule.NetworkAddress, sensorModule.Name, currentVersion, sensorModule.Blob.Container.Version);
			}

			cancellationToken.ThrowIfCancellationRequested();

			// Update calibration values in device
			if (sensorModule.Blob.Container?.Calibration != null)
			{
				try
				{
					// An IndexOutOfRangeException here is read as missing calibration values. It
					// is logged and setup continues.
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
			if (Log.CheckLogLevel(LogLevel.Information))
			{
				Log.Write(LogLevel.Information, "Finished reading all blobs");
			}

			// The tool counts as deflection calibrated only with a Deflection, slope-intercept
			// calibration that has at least two coefficients and whose first coefficient is
			// neither 0 nor exactly 9.25e-7. Any other blob state, a missing calibration included,
			// sets false.
			var calibrationInstance = sensorModule.Blob.Container?.Calibration?.FirstOrDefault(cs => cs.CalibrationSensorTypeId == (int)CalibrationSensorType.Deflection && cs.CalibrationTypeId == (int)CalibrationType.LinearSolveSystemSlopeIntercept);
			if (calibrationInstance != null && calibrationInstance.Calibration.Count >= 2 && calibrationInstance.Calibration[0] != 0 && calibrationInstance.Calibration[0] != 9.25e-7)
			{
				this.IsDeflectionCalibrated = true;
			}
			else
			{
				this.IsDeflectionCalibrated = false;
			}

			// The tool id is read from the device only while none is known yet, so one set earlier
			// is kept.
			if (string.IsNullOrEmpty(ToolId) && sensorModule.SpecificSensorModule is IToolIdentification toolIdentification)
			{
				var res = await toolIdentification.GetToolIdAsync();
				if (res.IsSuccessful)
				{
					ToolId = res.Value;
				}
			}

			SetupProcessing();

			// Adding the job does not run it; it runs once StartStreamAsync starts the watchdog.
			Watchdog.AddJob(new WatchdogJob(Jalvono_CheckStreamingData, TimeSpan.FromSeconds(30), false));

			return ToolState.Ready;
		}

		/// <summary>
		/// Builds every processor from the root module and stores it in Processing. When the root
		/// module is not a JalvonoSensor, nothing is built and Processing keeps its earlier values.
		/// </summary>
		private void SetupProcessing()
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule();

			if (sensorModule?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				// Stored for the calibrator factories and LoadAndDeflectionSource.
				this.strainSensorModule = sensorModule.SpecificSensorModule;

				var appSettings = sensorModule.Blob.Container?.GetCommonAppSettings();
				// Marks the common settings taken from the blob as combined before they feed
				// in-cut sensitivity and the load maximum below.
				appSettings.IsCombinedAppSettings = true;

				var accelerometerSetting = jalvonoSensor.GetAccelerometerAppSettings();

				var inCutSources = new List<InCutCertaintySource>();

				var toolLevelProcessing = new ToolLevelProcessing(jalvonoSensor);
				Processing.ToolLevelAngle = toolLevelProcessing;

				Processing.SurfaceQuality = new JalvonoSurfaceQualityProcessing(jalvonoSensor, accelerometerSetting);

				// Two in-cut certainty sources are combined: one from the accelerometer, one from
				// strain. InCutProcessing receives them in this order.
				inCutSources.Add(new InCutCertaintyAccelerometer(jalvonoSensor, 0.19149, 0.1, 30));

				// One preprocessing instance is shared by the strain in-cut source, deflection and
				// load, so all three work from the same preprocessed strain data.
				var preprocessing = new JalvonoStrainPreProcessing(jalvonoSensor);
				inCutSources.Add(new InCutCertaintyStrain(preprocessing, 3200, 1));

				Processing.InCut = new InCutProcessing(inCutSources.ToArray());
				// A missing sensitivity setting is fed in as its type's default value.
				Processing.InCut.InCutSensitivity.AddData(appSettings.InCutSensitivity.GetValueOrDefault());

				var accelerometerRms = new AccelerationRmsProcessing(jalvonoSensor, 3);
				Processing.AccelerationRms = accelerometerRms;

				// Deflection uses the X calibration; load uses X, Y and Z calibrations plus the
				// load maximum from the common settings.
				Processing.Deflection = new DeflectionProcessing(preprocessing, CalibrationValuesHelperStrain.GetCalibrationDeflectionX(sensorModule));

				Processing.Load = new LoadProcessing(
										preprocessing,
										appSettings.LoadMaximum,
										CalibrationValuesHelperStrain.GetCalibrationForceX(sensorModule),
										CalibrationValuesHelperStrain.GetCalibrationForceY(sensorModule),
										CalibrationValuesHelperStrain.GetCalibrationForceZ(sensorModule));

				// First() throws when the sensor has no temperature source at the Top position.
				var topTemperatureSensorSource = jalvonoSensor.Sources.Where(t => t.Position == TemperatureSensorPosition.Top).First();

				Processing.Temperature = new TemperatureProcessing(jalvonoSensor, topTemperatureSensorSource, 1, 1, 1);

				Processing.Power = new PowerProcessing(jalvonoSensor);
			}
		}

		/// <summary>
		/// The snapshot is stored under the tool id of the first module snapshot that has one, or
		/// under null when none has.
		/// </summary>
		public override async Task FirstTimeSetupAsync(CancellationToken cancellationToken, string basePath, string encryptionKeyInput, IProgress<double> progress)
		{
			var snapshot = await this.Client.CreateSnapshotAsync(progress);

			var toolId = snapshot.SensorModuleSnapshots.Where(s => !string.IsNullOrEmpty(s.ToolId)).FirstOrDefault()?.ToolId;
			await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(basePath, toolId, snapshot, encryptionKeyInput);
		}

		/// <summary>
		/// Keyed by device type, so Dictionary.Add throws ArgumentException if two connected
		/// modules report the same device type.
		/// </summary>
		public override Dictionary<string, string> GetFirmwareVersions()
		{
			var firmwareVersions = new Dictionary<string, string>();
			foreach (var sensorModule in Client.ConnectedSensorModules.Values)
			{
				firmwareVersions.Add(sensorModule.Information.DeviceType, sensorModule.Information.FirmwareVersion.Version.ToString());
			}

			return firmwareVersions;
		}

		/// <summary>
		/// Falls back to default accelerometer settings when there is no Jalvono root module or it
		/// returns none.
		/// </summary>
		public AccelerometerAppSettings GetAccelerometerAppSettings()
		{
			AccelerometerAppSettings appSettings = null;

			if (Client.GetRootSensorModule()?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				appSettings = jalvonoSensor.GetAccelerometerAppSettings();
			}

			return appSettings ?? DefaultBlobs.CreateDefaultAccelerometerAppSettings();
		}

		/// <summary>
		/// Blob settings are returned as they are when present. Otherwise a new combined object is
		/// assembled from the accelerometer and strain getters, which fall back to defaults
		/// themselves.
		/// </summary>
		public CombinedAppSettings GetCombinedAppSettings()
		{
			CombinedAppSettings appSettings = null;
			var sensorModule = Client.GetRootSensorModule();
			if (sensorModule?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				appSettings = sensorModule.Blob.Container.GetAppSettings<CombinedAppSettings>();
				AccelerometerAppSettings accelerometerSettings = jalvonoSensor.GetAccelerometerAppSettings();
			}

			var combinedAppSettings = appSettings;
			if (appSettings == null)
			{
				combinedAppSettings = new CombinedAppSettings();
				combinedAppSettings.Accelerometer = GetAccelerometerAppSettings();
				combinedAppSettings.StrainSource = GetStrainSourceAppSettings();
			}

			return combinedAppSettings;
		}

		/// <summary>
		/// The returned task is the blob save, and its result code is not inspected here. Without a
		/// Jalvono root module nothing is saved and a completed task is returned.
		/// </summary>
		public Task SaveCombinedAppSettingsAsync(CombinedAppSettings settings)
		{
			var sensorModule = Client.GetRootSensorModule();
			if (sensorModule?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				sensorModule.Blob.Container.SetAppSettings(settings);
				return sensorModule.SaveBlobAsync();
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Falls back to default strain source settings when there is no Jalvono root module or it
		/// returns none.
		/// </summary>
		public StrainSourceAppSettings GetStrainSourceAppSettings()
		{
			StrainSourceAppSettings appSettings = null;

			if (Client.GetRootSensorModule()?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				appSettings = jalvonoSensor.GetStrainSourceAppSettings();
			}
			return appSettings ?? DefaultBlobs.CreateDefaultStrainSourceAppSettings();
		}

		/// <summary>
		/// Settings are written into the blob in memory first, then persisted. A failed save is
		/// only logged, so the in-memory blob and the device can differ.
		/// </summary>
		public async Task SaveCommonAppSettingsAsync(CommonAppSettings settings)
		{
			var sensorModule = Client.GetRootSensorModule();
			if (sensorModule?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				sensorModule.Blob.Container.SetCommonAppSettings(settings);
				var result = await sensorModule.SaveBlobAsync();
				if (result != 0 && Log.CheckLogLevel(LogLevel.Warning))
				{
					Log.Write(LogLevel.Warning, "JalvonoTool while saving Common app settings, SaveBlob failed with: {0}", result);
				}
			}
		}

		/// <summary>
		/// Falls back to default common settings when there is no Jalvono root module or it returns
		/// none.
		/// </summary>
		public CommonAppSettings GetCommonAppSettings()
		{
			CommonAppSettings appSettings = null;

			if (Client.GetRootSensorModule()?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				appSettings = jalvonoSensor.GetCommonAppSettings();
			}
			return appSettings ?? DefaultBlobs.CreateCommonAppSettings();
		}

		/// <summary>
		/// Deferred iterator: IsDeflectionCalibrated is read when the sequence is enumerated. A
		/// calibrated tool yields 11 identifiers with the deflection one first; otherwise the 10
		/// fixed ones.
		/// </summary>
		public override IEnumerable<Guid> GetRecordingValueGuids()
		{
			if (IsDeflectionCalibrated)
			{
				yield return Guid.Parse("1b96900f-70d3-4e32-b843-44029f8133a9"); // Calculated deflection only for double angle
			}

			foreach (var guid in RecordingValueGuids)
			{
				yield return guid;
			}
		}

		/// <summary>
		/// An empty string is returned for a failed read, for a null id and for modules without
		/// tool identification.
		/// </summary>
		public override async Task<string> GetSerialNumberAsync()
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule();

			if (sensorModule.SpecificSensorModule is IToolIdentification toolIdentification)
			{
				var res = await toolIdentification.GetToolIdAsync();
				if (res.IsSuccessful)
				{
					return res.Value ?? "";
				}
			}

			return "";
		}

		/// <summary>
		/// ToolName is cached on each call. The device name replaces it when the read fails, the
		/// value is null or the module cannot identify itself.
		/// </summary>
		public override async Task<string> GetToolNameAsync()
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule();

			if (sensorModule.SpecificSensorModule is IToolIdentification toolIdentification)
			{
				var res = await toolIdentification.GetToolNameAsync();
				if (res.IsSuccessful)
				{
					ToolName = res.Value ?? DeviceName;
					return ToolName;
				}
			}
			ToolName = DeviceName;
			return DeviceName;
		}

		/// <summary>
		/// The packet handler is started only when it is not already running, so calling this again
		/// does not restart it.
		/// </summary>
		public override async Task<ToolState> InitializeAsync(CancellationToken cancellationToken)
		{
			if (Client.PacketHandler.State != StreamPacketHandlerState.Running)
			{
				await Client.PacketHandler.StartAsync();
			}
			cancellationToken.ThrowIfCancellationRequested();

			if (Log.CheckLogLevel(LogLevel.Information))
			{
				Log.Write(LogLevel.Information, "Setting up tool, discovering sensor modules.");
			}

			// Discover and initialize sensor core sensor modules in Jalvono and connect to the BrameNiaNetworkClient
			await Client.InitializeAsync();

			cancellationToken.ThrowIfCancellationRequested();
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "Sensor modules discovered: {0}", Client.ConnectedSensorModules.Count);
			}

			// Discovering no sensor module counts as an error; any count above zero is
			// Initialized.
			return Client.ConnectedSensorModules.Count == 0 ? ToolState.Error : ToolState.Initialized;
		}

		/// <summary>
		/// A pending name of null means the new name equals the current ToolName.
		/// </summary>
		public override async Task SaveToolNameAsync(string toolName)
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule();

			PendingNameDataSource.AddData(toolName == ToolName ? null : toolName);

			if (sensorModule.SpecificSensorModule is IToolIdentification toolIdentification)
			{
				var res = await toolIdentification.SetToolNameAsync(toolName);
				if (Log.CheckLogLevel(LogLevel.Information))
				{
					Log.Write(LogLevel.Information, "Set tool name: {0}, Success: {1}", toolName, res.IsSuccessful);
				}
			}
		}

		protected override void AddSpecificMetadataToDataModel(BrameNiaDataModel dataModel)
		{
			Client.AddMetadataToDataModel(dataModel);
		}

		/// <summary>
		/// Snapshot is always the first step. Firmware and Bootloader are added only when their
		/// check is not UpToDate, so a tool that is up to date lists one step. With no connected
		/// module, Steps is left unchanged.
		/// </summary>
		protected override async Task SetFirmwareUpdatePropertiesAsync(FirmwareUpdater firmwareUpdater)
		{
			var sensorModule = Client.ConnectedSensorModules.Values.FirstOrDefault();
			if (sensorModule == null)
			{
				return;
			}

			firmwareUpdater.Steps = new List<string>() { "Snapshot" };

			if (FirmwareChecker.CheckFirmware(sensorModule) != FirmwareState.UpToDate)
			{
				firmwareUpdater.Steps.Add("Firmware");
			}

			if (FirmwareChecker.CheckBootloader(sensorModule) != FirmwareState.UpToDate)
			{
				firmwareUpdater.Steps.Add("Bootloader");
			}
		}

		/// <summary>
		/// Runs the steps planned by SetFirmwareUpdatePropertiesAsync in order: snapshot,
		/// bootloader, then firmware. The firmware step runs only if the bootloader step was not
		/// requested or succeeded. A wrong HEX format aborts with false.
		/// </summary>
		protected internal override async Task<bool> UpdateFirmwareToBundledAsync(FirmwareUpdater firmwareUpdater,
																				  CancellationToken cancellationToken,
																				  string encryptionKeyInput,
																				  IProgress<double> currentProgress = null,
																				  IProgress<double> totalProgress = null)
		{
			// The snapshot step is counted in numberOfSteps even when no LocalAppFolder is set and
			// it is skipped.
			var numberOfSteps = firmwareUpdater.Steps.Count;
			var step = 0;

			if (!string.IsNullOrWhiteSpace(firmwareUpdater.LocalAppFolder))
			{
				var newProgress = new Progress<double>((progressValue) =>
				{
					currentProgress?.Report(progressValue);
					// Snapshot progress covers only the first share of the total: with 3 steps,
					// 0.6 reports 0.2.
					totalProgress?.Report(progressValue / numberOfSteps);
				});
				var snapshot = await this.Client.CreateSnapshotAsync(newProgress);

				var toolId = snapshot.SensorModuleSnapshots.Where(s => !string.IsNullOrEmpty(s.ToolId)).FirstOrDefault()?.ToolId;
				await SnapshotStorageOperations.WriteEncryptedSnapshotsToFileAsync(firmwareUpdater.LocalAppFolder, toolId, snapshot, encryptionKeyInput);
			}

			// There is always only one sensor module
			var sensorModule = Client.ConnectedSensorModules.Values.FirstOrDefault();

			var firmwareStepRequested = firmwareUpdater.Steps.Contains("Firmware");
			var bootloaderStepRequested = firmwareUpdater.Steps.Contains("Bootloader");

			var firmwareUpdated = false;
			var bootloaderUpdated = false;

			var sensorModuleType = sensorModule?.SpecificSensorModule;
			if (!(sensorModuleType is JalvonoSensor jalvonoSensor))
			{
				if (Log.CheckLogLevel(LogLevel.Warning))
				{
					Log.Write(LogLevel.Warning, "SpecificSensorModule is not a Jalvono sensor module");
				}
				return false;
			}

			if (bootloaderStepRequested && FirmwareHandler.TryGetLatestBinary(sensorModule.Information.DeviceType, out var bootloaderBundleStream, "bootloader.bin"))
			{
				// step is already incremented when the callback reads it. With 3 steps and
				// bootloader progress 0.5, the total is (1 + 0.5) / 3 = 0.5.
				firmwareUpdater.CurrentStep = step++;
				var newProgress = new Progress<double>((progressValue) =>
				{
					currentProgress?.Report(progressValue);
					totalProgress?.Report((step + progressValue) / numberOfSteps);
				});

				// A non-zero result from HexReader.Read is treated as a format failure, and the
				// update stops before anything is written to the device.
				if (HexReader.Read(bootloaderBundleStream, out var bootLoaderData) != 0)
				{
					if (Log.CheckLogLevel(LogLevel.Warning))
					{
						Log.Write(LogLevel.Warning, "Wrong HEX format on bootloader for sensor module with address: {0}", sensorModule.NetworkAddress);
					}
					return false;
				}

				var result = await jalvonoSensor.UdateFirmware(FirmwareEntity.Bootloader, bootLoaderData, false, newProgress, cancellationToken);
				bootloaderUpdated = result.IsSuccessful;
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Updated Bootloader: {0}", bootloaderUpdated);
				}
			}

			// All applicable steps succeeded?
			if (((bootloaderStepRequested && bootloaderUpdated) || !bootloaderStepRequested) && firmwareStepRequested &&
			   FirmwareHandler.TryGetLatestBinary(sensorModule.Information.DeviceType, out var firmwareBundleStream, "firmware.bin"))
			{
				firmwareUpdater.CurrentStep = step++;
				var newProgress = new Progress<double>((progressValue) =>
				{
					currentProgress?.Report(progressValue);
					totalProgress?.Report((step + progressValue) / numberOfSteps);
				});

				if (HexReader.Read(firmwareBundleStream, out var fwData) != 0)
				{
					if (Log.CheckLogLevel(LogLevel.Warning))
					{
						Log.Write(LogLevel.Warning, "Wrong HEX format on firmware for sensor module with address: {0}", sensorModule.NetworkAddress);
					}
					return false;
				}

				var result = await jalvonoSensor.UdateFirmware(FirmwareEntity.Application, fwData, false, newProgress, cancellationToken);
				firmwareUpdated = result.IsSuccessful;
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Updated Firmware: {0}", firmwareUpdated);
				}
			}

			// A step that was not requested counts as passed. Example: only Firmware requested and
			// succeeded gives true; Bootloader requested but failed gives false even if firmware
			// was never tried.
			return (bootloaderStepRequested && bootloaderUpdated || !bootloaderStepRequested) &&
				   (firmwareStepRequested && firmwareUpdated || !firmwareStepRequested);
		}

		public override async Task RebootAsync()
		{
			// There is always only one sensor module
			var sensorModule = Client.GetRootSensorModule() as SensorModule;

			if (sensorModule != null)
			{
				await sensorModule.RebootAsync(false, 0);
			}
		}

		/// <summary>
		/// BLE streaming is switched on only for modules whose stream started, and its result is
		/// ignored. Cancellation is checked after each module, so modules already started keep
		/// streaming and the watchdog is not started.
		/// </summary>
		public override async Task StartStreamAsync(CancellationToken cancellationToken)
		{
			foreach (var sensorModule in Client.ConnectedSensorModules.Values)
			{
				var res = await sensorModule.StartStreamAsync();
				if (res.IsSuccessful)
				{
					if (sensorModule.SpecificSensorModule is JalvonoSensor specific)
					{
						var result = await specific.SetBleStreamingAsync(true);
					}
				}
				cancellationToken.ThrowIfCancellationRequested();
			}

			Watchdog.Start();
		}

		public override async Task StopStreamAsync()
		{
			// The watchdog is stopped first so its streaming check does not run while streams are
			// being shut down.
			Watchdog.Stop();
			foreach (var sensorModule in Client.ConnectedSensorModules.Values)
			{
				var specificSensorModule = sensorModule.SpecificSensorModule;
				if (specificSensorModule is JalvonoSensor JalvonoSensor)
				{
					// Even send it multiple times since sometimes the code gets stuck.
					const int numberOfAttempts = 3;
					// Each attempt first turns BLE streaming off, then stops the stream, and
					// leaves the loop on the first full success. After three failed attempts the
					// method just moves on with no error raised.
					for (var i = 0; i < numberOfAttempts; i++)
					{
						var bleStreamingResult = await JalvonoSensor.SetBleStreamingAsync(false);
						if (bleStreamingResult.IsSuccessful)
						{
							var stopStreamResult = await sensorModule.StopStreamAsync();
							if (stopStreamResult.IsSuccessful)
							{
								break;
							}
							if (Log.CheckLogLevel(LogLevel.Warning))
							{
								Log.Write(LogLevel.Warning, "StopStream sensorModule {0}: {1}, {2} (Attempt: {3}/{4})", sensorModule.Name, stopStreamResult.Error, bleStreamingResult.ErrorDescription, i + 1, numberOfAttempts);
							}
						}
						else
						{
							if (Log.CheckLogLevel(LogLevel.Warning))
							{
								Log.Write(LogLevel.Warning, "Stop BLE Stream sensorModule {0}: {1}, {2} (Attempt: {3}/{4})", sensorModule.Name, bleStreamingResult.Error, bleStreamingResult.ErrorDescription, i + 1, numberOfAttempts);
							}
						}
					}

				}
			}
		}

		/// <summary>
		/// Needs SetupProcessing first: a processor that is still null fails the ISensorInputSource
		/// check and adds no bundle. First() throws without a JalvonoSensor module.
		/// </summary>
		public override void PrefillAvailableRecordingValues()
		{
			var sensorModule = Client.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is JalvonoSensor).First();
			AvailableRecordingValues.AddRange(sensorModule.GetAvaliableRecordingValues(PreRecordingBufferLength, getClockPeriod * 2));
			// Collects, by reflection, every instance property of any SensorProcessing subclass in
			// that assembly that carries RecordingValueAttribute directly (inherit is false).
			var typesWithProperties = typeof(SensorProcessing).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SensorProcessing))).SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)).Where(prop => prop.IsDefined(typeof(RecordingValueAttribute), false));

			foreach (var recordingValueProperty in typesWithProperties)
			{
				var boundle = new DataSourceDescriptionBundle();
				var attribute = recordingValueProperty.GetCustomAttribute<RecordingValueAttribute>();

				var propertyDescription = DataDescription.CreateNew();
				propertyDescription.Description = attribute.Description;
				propertyDescription.Classification = attribute.Classification;
				propertyDescription.UnitOfMeasurement = attribute.UnitOfMeasurement;
				propertyDescription.DataTypeId = attribute.DataTypeId;
				propertyDescription.SensorIndex = attribute.SensorIndex;
				propertyDescription.ClockSourceType = attribute.ClockSourceType;

				// Maps the property's declaring processor type to the first JalvonoProcessing
				// property of exactly that type, then reads the current processor instance from
				// Processing.
				var relevantProperty = typeof(JalvonoProcessing).GetProperties().Where(p => p.PropertyType == recordingValueProperty.DeclaringType).FirstOrDefault();
				var processingProperty = relevantProperty?.GetValue(this.Processing);

				// Lazy, so the RecordingSource and its buffer are created only when Value is first
				// read, from the processor instance captured above.
				boundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource(recordingValueProperty.GetValue(processingProperty) as ISingleDataSource, propertyDescription, PreRecordingBufferLength, false));

				if (processingProperty is ISensorInputSource sources)
				{
					// Only inputs that are sensor modules count, identified by their GUID string.
					// An empty list leaves ElectronicSourceDeviceIds unset.
					var electronicSourceDevices = sources.InputSource.Where(p => p is ISensorModuleType).Select(r => ((ISensorModuleType)r).BaseSensorModule.Information.GUID.ToString()).ToList();
					if (electronicSourceDevices.Count > 0)
					{
						propertyDescription.ElectronicSourceDeviceIds = electronicSourceDevices;
					}
					boundle.Description = propertyDescription;
					AvailableRecordingValues.Add(boundle);
				}
			}
		}

		/// <summary>
		/// Reading Value creates any RecordingSource not yet built, so a reset also builds every
		/// pending source.
		/// </summary>
		private void Jalvono_RecordingPrefillBuffersReset(object sender, EventArgs e)
		{
			AvailableRecordingValues.ForEach(s => s.DataSource.Value.ResetOutputBuffer());
		}

		public override void InitiateRecordingBuffer()
		{
			// Reading Value is what creates each returned bundle's RecordingSource; the loop body
			// only logs.
			foreach (var dataBundle in GetRecordingValues(Array.Empty<Guid>()))
			{
				var dataSource = dataBundle.DataSource.Value;
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Started prefilling buffer for: {0}, with buffer length of: {1}", dataBundle.Description.Description, dataSource.BufferLength);
				}
			}
		}

		/// <summary>
		/// Offset triggering is fed the inverted in-cut output, so it is active while the tool is
		/// not cutting. It is skipped before SetupProcessing has built the load processor.
		/// </summary>
		public override void StartStrainOffsetTriggering()
		{
			if (this.Processing.Load?.PreProcessing != null)
			{
				StartStrainOffsetTriggering(this.Processing.Load.PreProcessing, this.Processing.InCut.OutputInCut.Select(ic => !ic));
			}
		}

		/// <summary>
		/// Watchdog job body: only while the module streams, it logs each data type whose last
		/// arrival is over 30 seconds old. Nothing else happens, and the log is written only at
		/// Trace level.
		/// </summary>
		private void Jalvono_CheckStreamingData(CancellationToken cancellationToken)
		{
			// There is always only one sensor module
			var sensorModule = Client.ConnectedSensorModules.Values.FirstOrDefault();
			if (sensorModule?.SpecificSensorModule is JalvonoSensor jalvonoSensor)
			{
				if (jalvonoSensor.BaseSensorModule.IsStreaming)
				{
					foreach (var receivedStreamingDataDetails in jalvonoSensor.LastReceivedStreamingData)
					{
						if (DateTime.UtcNow - receivedStreamingDataDetails.Value > TimeSpan.FromSeconds(30) && Log.CheckLogLevel(LogLevel.Trace))
						{
							Log.Write(LogLevel.Trace, "Have not received streamingdata of type {0} since {1}", receivedStreamingDataDetails.Key, receivedStreamingDataDetails.Value.ToLocalTime());
						}
					}
				}
			}
		}
	}
}
