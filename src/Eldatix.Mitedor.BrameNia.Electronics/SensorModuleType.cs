/*
 * Provides the shared base for sensor module types that extend an underlying base sensor module.
 * Subclasses supply packet handling, start-stream parameters and optional overrides, while
 * commands, requests and streaming control are forwarded to that base module. Recording values are
 * found by reflection over the one subclass of the raw-data split type in its assembly, and each
 * attributed property becomes a lazily created recording source; parent nodes also add clock
 * entries. Firmware updates take the latest bundled hex image for the device type and run it over
 * IAP or ISP with bounded retries. Blob reads fetch buffer-sized chunks concurrently and check a
 * CRC-16 CCITT. Blob writes send either the changed chunks or the whole blob, with streaming
 * paused and the result confirmed by CRC, and the public writers serialize on
 * writeSpecificBlobSemaphore.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
    /// <summary>
    /// A base class for electronic sensors, to be inherited from to add sensor type-specific logic.
    /// </summary>
    public abstract class SensorModuleType<TRawData, TStartStreamParameters> : ISensorModuleType, IBlobSpecialOperations
        where TRawData : RawData
        where TStartStreamParameters : IStartStreamParameters
    {

        /// <summary>
        /// Assigned on the first call of the explicit GetAvailableRecordingValues and kept for the
        /// instance's lifetime, so later calls reuse it. The split object inside is built only when
        /// a recording source created there is first resolved. Until then
        /// RawDataSourceSplitInstance returns null.
        /// </summary>
        private Lazy<RawDataSourceSplitBase<TRawData>> RawDataSourceSplit;

        /// <summary>
        /// Gets a collection of sensor devices compatible with this sensor module type, together with their firmware GUID.
        /// </summary>
        public abstract IReadOnlyDictionary<string, string> CompatibleDevices { get; }

        /// <summary>
        /// The underlying BaseSensorModule of which this SensorModuleType is an extension of.
        /// </summary>
        public ISensorModule BaseSensorModule { get; }

        /// <summary>
        /// Gets, or internally sets, a list of all sensors of this sensor module.
        /// </summary>
        public List<Sensor> Sensors { get; } = [];

        /// <summary>
        /// A data source of this sensor module type's raw data.
        /// </summary>
        protected Lazy<DataSource<TRawData>> _rawDataSource = new(() => new DataSource<TRawData>());
        /// <inheritdoc/>
        ISingleDataSource ISensorModuleType.RawDataSource => RawDataSource;
        /// <summary>
        /// A data source of this sensor module type's raw data.
        /// </summary>
        public ISingleDataSource<TRawData> RawDataSource => _rawDataSource.Value;

        /// <summary>
        /// Gets the type of the raw data source.
        /// </summary>
        public Type RawDataType => typeof(TRawData);

        /// <inheritdoc/>
        protected IMultiProcessingUnit RawDataSourceSplitInstance => RawDataSourceSplit?.IsValueCreated == true ? RawDataSourceSplit.Value : null;

        /// <summary>
        /// Gets the start stream parameters for an electronic sensor module.
        /// </summary>
        public abstract TStartStreamParameters StartStreamParameters
        {
            get;
            set;
        }

        /// <summary>
        /// Handles a streaming packet received from the sensor module.
        /// </summary>
        /// <param name="binaryReader">The reader over the packet's payload.</param>
        /// <param name="packet">The received packet.</param>
        public abstract void HandleStreaming(BinaryReader binaryReader, Packet packet);

        /// <summary>
        /// Handles a response to a sensor type-specific command.
        /// </summary>
        /// <param name="packet">The received packet.</param>
        /// <param name="command">The command code of the response.</param>
        /// <param name="binaryReader">The reader over the packet's payload.</param>
        public abstract void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader);

        /// <summary>
        /// Handles a sensor type-specific notification.
        /// </summary>
        /// <param name="packet">The received packet.</param>
        /// <param name="notificationId">The id of the notification.</param>
        /// <param name="binaryReader">The reader over the packet's payload.</param>
        public abstract void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader);

        /// <summary>
        /// Handles a sensor type-specific command.
        /// </summary>
        /// <param name="packet">The received packet.</param>
        /// <param name="command">The command code.</param>
        /// <param name="binaryReader">The reader over the packet's payload.</param>
        public virtual void HandleSpecificCommand(Packet packet, byte command, BinaryReader binaryReader)
        {
        }

        /// <summary>
        /// Prepares the sensor module type for streaming.
        /// </summary>
        public virtual void SetUpForStreaming()
        {
        }

        /// <summary>
        /// Reads and sets the start stream parameters.
        /// </summary>
        public virtual Task ReadAndSetStartStreamParametersAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Updates the calibration values.
        /// </summary>
        public virtual void UpdateCalibrationValues()
        {
        }
        
        /// <summary>
        /// Gets the semaphore for the blob.
        /// Locked by the writing functions.
        /// </summary>
        public SemaphoreSlim WriteBlobSemaphore { get; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Semaphore for writing a specific blob.
        /// Used to ensure that only one thread is writing a blob at the same time.
        /// </summary>
        protected readonly SemaphoreSlim writeSpecificBlobSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Base class for electronic sensors, to be inherited to add sensor-specific logic.
        /// </summary>
        /// <param name="baseSensorModule">The underlying BaseSensorModule of which this SensorModuleType will be an extension of.</param>
        public SensorModuleType(ISensorModule baseSensorModule)
        {
            BaseSensorModule = baseSensorModule;
        }

        #region Processing
        /// <summary>
        /// Sends a command to this sensor module to the underlying base sensor module.
        /// </summary>
        /// <param name="command">The command code.</param>
        /// <param name="data">An enumerable of bytes, parameters to send with the command.</param>
        protected void SendCommand(byte command, params byte[] data) => BaseSensorModule.SendCommand(command, data);
        #endregion

        #region Command Logic
        /// <inheritdoc/>
        public virtual async Task<IDisposable> PauseStreamAsync()
        {
            // The streaming state is captured before stopping, so the returned disposable restarts
            // streaming only if it was running when the pause began.
            bool shouldStream = BaseSensorModule.ShouldStream;
            // Stopping is retried until a successful response or until more than 60 seconds have
            // passed since the first attempt.
            if (shouldStream)
                await RequestWithRetriesAsync(BaseSensorModule.StopStreamAsync, TimeSpan.FromSeconds(60));
            // Disposable.Create runs an async lambda here, so Dispose returns before
            // StartStreamAsync and its retries have finished.
            return Disposable.Create(shouldStream, async (s) =>
            {
                if (s)
                    await RequestWithRetriesAsync(BaseSensorModule.StartStreamAsync, TimeSpan.FromSeconds(60));
            });
        }
        #endregion

        #region Command Response Logic
        /// <summary>
        /// Send a command and expect a response.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The package ID will automatically be appended to the data array. 
        /// You may also add additional parameters that will be appended after the data array and before the package ID parameter.
        /// </para>
        /// <para>
        /// Response timeout is set to default.
        /// </para>
        /// </remarks>
        /// <typeparam name="T">The response type (this may or may not relate to the data type).</typeparam>
        /// <param name="command">The command code in the packet.</param>
        /// <param name="data">An enumerable of bytes to populate the data field of the package we send.</param>
        /// <returns></returns>
        protected Task<ValueResponse<T>> SendRequestAsync<T>(byte command, params byte[] data)
        {
            return BaseSensorModule.SendRequestAsync<T>(command, data);
        }

        /// <summary>
        /// Send a command and expect a response.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The package ID will automatically be appended to the data array. 
        /// You may also add additional parameters that will be appended after the data array and before the package ID parameter.
        /// </para>
        /// <para>
        /// Response timeout is customizable.
        /// </para>
        /// </remarks>
        /// <typeparam name="T">The response type (this may or may not relate to the data type).</typeparam>
        /// <param name="timeoutMilliseconds">The amount of time to wait before timeout on the response in milliseconds.</param>
        /// <param name="command">The command code in the packet.</param>
        /// <param name="data">An enumerable of bytes to populate the data field of the package we send.</param>
        /// <returns></returns>
        protected Task<ValueResponse<T>> SendRequestAsync<T>(int timeoutMilliseconds, byte command, params byte[] data)
        {
            return BaseSensorModule.SendRequestAsync<T>(timeoutMilliseconds, command, data);
        }

        /// <summary>
        /// <para>
        /// Handler for globally unknown command requests from an arbitrary source.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// The unknown command code and the rest of the payload are read, the response is passed on to the base sensor module
        /// using the trailing package ID, and the received bytes are logged.
        /// </para>
        /// </remarks>
        /// <param name="packet">The packet containing the incoming data.</param>
        /// <param name="command">The command code of the incoming data.</param>
        /// <param name="binaryReader">The data which we received.</param>
        protected void HandleUnknownCommand(Packet packet, byte command, BinaryReader binaryReader)
        {
            // The first remaining payload byte is taken as the code of the unknown command.
            byte unknownCommand = binaryReader.ReadByte(); //Reading the rest of the payload. These bytes should be read in order to not brick other functionality.
            // ReadBytes returns fewer than 1500 bytes, or an empty array, when the stream ends
            // first, so data.Length is the real remainder.
            var data = binaryReader.ReadBytes(1500);
            // A remainder shorter than two bytes has no packet id, so nothing is passed to the
            // base module and the bytes are only logged.
            if (data.Length >= sizeof(ushort))
            {
                // The last two bytes are decoded as the packet id in the machine's byte order. For
                // example, a remainder ending 0x34 0x12 gives 0x1234 on a little-endian host.
                var packetId = BitConverter.ToUInt16(data, data.Length - 2);
                // Hands the reply to the base module under that packet id, with the unknown code
                // given for both command arguments.
                BaseSensorModule.HandleResponse(packet, packetId, unknownCommand, unknownCommand);
            }

            // Both the remainder after the unknown code and the packet's full data are logged,
            // each formatted by ToOutputString with a space separator.
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Unknown command received from address {0}: {1:X2} - {2:X2} - {3}", BaseSensorModule.NetworkAddress, 
                    command, unknownCommand, data.ToOutputString(true, " "));
                Log.Write(LogLevel.Information, "Data bytes: {0}", packet.Data.ToOutputString(true, " "));
            }
        }
        #endregion

        #region Firmware
        /// <inheritdoc/>
        public async virtual Task<ValueResponse<SensorFirmwareInformation>> GetFirmwareInformationAsync()
        {
            var sensorFirmwareInformation = new SensorFirmwareInformation();
            // The returned value is never null. A failed or empty version response still yields an
            // empty SensorFirmwareInformation, wrapped in a response constructed from the version
            // response.
            ValueResponse<FirmwareVersionInformation> responses = await BaseSensorModule.GetFirmwareVersionAsync();
            if (responses.IsSuccessful && responses.Value != null)
            {
                sensorFirmwareInformation.FirmwareVersion = responses.Value.Version;
                sensorFirmwareInformation.FirmwareBuildDate = responses.Value.BuildTime;
            }
            return new ValueResponse<SensorFirmwareInformation>(responses) { Value = sensorFirmwareInformation };
        }

        /// <inheritdoc/>
        public SensorFirmwareInformation GetBundledFirmwareVersion()
        {
            // A device type is needed to look up bundled firmware. Null is returned both when it
            // is unknown and when no metadata is bundled for it.
            if (BaseSensorModule.Information.DeviceType == null)
            {
                return null;
            }
            if (FirmwareHandler.TryGetLatestMetadata(BaseSensorModule.Information.DeviceType, out var metadata))
            {
                return new SensorFirmwareInformation { FirmwareVersion = metadata.Version, BootloaderVersion = metadata.BootloaderSemanticVersion };
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Serializes whatever StartStreamParameters the subclass currently holds, using its
        /// GetBytes.
        /// </summary>
        byte[] ISensorModuleType.GetStartStreamParametersBytes()
        {
            return StartStreamParameters.GetBytes();
        }

        /// <inheritdoc />
        protected virtual object GetRawDataSplitSourceParameters()
        {
            // The default null makes the split type's constructor receive only RawDataSource. A
            // non-null value is passed as a second constructor argument, and this method is then
            // called twice.
            return null;
        }

        /// <inheritdoc/>
        protected virtual bool OverrideResponse(Packet packet, BinaryReader binaryReader, CommonCommand command, byte[] parameterBytes = null, ushort? requestId = null)
        {
            // Returns false for every command by default. The ISensorModuleType implementation
            // below forwards to this method, so subclasses change the result by overriding it.
            return false;
        }

        bool ISensorModuleType.OverrideResponse(Packet packet, BinaryReader binaryReader, CommonCommand command, byte[] parameterBytes, ushort? requestId)
        {
            return OverrideResponse(packet, binaryReader, command, parameterBytes, requestId);
        }

        #region Firmware
        /// <inheritdoc/>
        public virtual async Task<bool> UpdateFirmwareToBundledAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            // Progress starts at 0 and reaches 1 only on the paths that return true.
            progress.Report(0);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"Start {nameof(UpdateFirmwareToBundledAsync)} on sensor module {this.BaseSensorModule.Name} ({BaseSensorModule.NetworkAddress})");
            }

            // Both a known device type and a bundled binary are required. Otherwise an error is
            // logged and false is returned before the device is contacted.
            if (BaseSensorModule.Information.DeviceType != null && FirmwareHandler.TryGetLatestBinary(BaseSensorModule.Information.DeviceType, out var binStream))
            {
                // HexReader parses the stream into hexBytes. Any error code other than None aborts
                // with false before anything is sent to the device.
                byte[] hexBytes = null;
                //reading the hex file into a byte-array allowing for consistent operation on the underlying file regardless of stream source.
                if (HexReader.Read(binStream, out hexBytes) != HexFormatErrorCode.None)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, $"Wrong HEX format on firmware for sensor module with address: {BaseSensorModule.NetworkAddress}");
                    }
                    return false;
                }

                // retries counts repeat attempts after the first, so the first attempt plus at
                // most four repeats gives five attempts in total.
                const int maxTries = 5;
                int retries = 0;

                // The IAP interface is checked first, so a type implementing both is updated over
                // IAP only. A type implementing neither skips both branches and still reports 1
                // and returns true.
                if (this is IFirmwareUpdateIap iap)
                {
                    var iapFirmwareUpdateResult = await FirmwareUpdate.UpdateFirmwareAsync(iap, hexBytes, progress, cancellationToken);
                    // The comparison uses retries before it is incremented. After the first
                    // failure retries becomes 1 and the log reads Attempt 1. The failure of the
                    // fourth repeat raises it to 5, and the check below then returns false.
                    while (iapFirmwareUpdateResult != IapFirmwareUpdateResult.Ok && retries++ < maxTries)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, $"IAP firmware update error on sensor module with address {BaseSensorModule.NetworkAddress} (Attempt {retries}): {iapFirmwareUpdateResult}");
                        }

                        // The loop condition never ends the loop by count, because retries reaches
                        // maxTries only inside the body. This return is what turns exhausted
                        // attempts into false instead of falling through to true.
                        if (retries >= maxTries)
                        {
                            return false;
                        }

                        // Waits 3 seconds between attempts. Because the token is passed,
                        // cancellation throws a TaskCanceledException rather than returning false.
                        await Task.Delay(3000, cancellationToken);

                        iapFirmwareUpdateResult = await FirmwareUpdate.UpdateFirmwareAsync(iap, hexBytes, progress, cancellationToken);
                    }
                }
                else if (this is IFirmwareUpdateIsp isp)
                {
                    // Same retry scheme as the IAP branch: at most five attempts, 3 seconds apart,
                    // each failure logged with its attempt number.
                    var ispFirmwareUpdateResult = await FirmwareUpdate.UpdateFirmwareAsync(isp, hexBytes, progress, cancellationToken);
                    while (ispFirmwareUpdateResult != IspFirmwareUpdateResult.Ok && retries++ < maxTries)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, $"ISP firmware update error on sensor module with address {BaseSensorModule.NetworkAddress} (Attempt {retries}): {ispFirmwareUpdateResult}");
                        }

                        if (retries >= maxTries)
                        {
                            return false;
                        }

                        await Task.Delay(3000, cancellationToken);

                        ispFirmwareUpdateResult = await FirmwareUpdate.UpdateFirmwareAsync(isp, hexBytes, progress, cancellationToken);
                    }
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Firmware not found for sensor module with address {BaseSensorModule.NetworkAddress}");
                }
                return false;
            }

            progress.Report(1);
            
            return true;
        }

        public void ResetRecordingPrefillBuffers()
        {
            // Raises the event synchronously on the caller's thread. The null-conditional call
            // makes this a no-op when nothing is subscribed.
            RecordingPrefillBuffersReset?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler<EventArgs> RecordingPrefillBuffersReset;
        #endregion

        async Task<OverrideRequest<T>> ISensorModuleType.OverrideRequestAsync<T>(CommonCommand command, params byte[] data)
        {
            // Forwards the explicit interface call to the protected virtual method, so subclasses
            // override it without making it public.
            return await OverrideRequestAsync<T>(command, data);
        }

        /// <inheritdoc/>
        protected virtual Task<OverrideRequest<T>> OverrideRequestAsync<T>(CommonCommand command, params byte[] data)
        {
            // The default completes at once, passing false and null to OverrideRequest for every
            // command.
            return Task.FromResult(new OverrideRequest<T>(false, null));
        }

        /// <inheritdoc/>
        protected virtual IReadOnlyList<DataSourceDescriptionBundle> GetAdditionalRecordingValues(TimeSpan? bufferLength = null, TimeSpan? clockBufferLength = null)
        {
            // Adds nothing by default. Entries returned by overrides are appended last to the
            // recording value list and receive the same buffer lengths.
            return Array.Empty<DataSourceDescriptionBundle>();
        }
        /// <summary>
        /// Builds the list in a fixed order: one bundle per attributed property of the raw-data
        /// split type, then, for an IParentNode, a clock bundle for this module and one for each
        /// child, and finally GetAdditionalRecordingValues. Descriptions are filled in eagerly, but
        /// each DataSource is a Lazy, so no split or converter is constructed until a source is
        /// resolved.
        /// </summary>
        IEnumerable<DataSourceDescriptionBundle> ISensorModuleType.GetAvailableRecordingValues(TimeSpan? bufferLength = default, TimeSpan? clockBufferLength = default)
        {
            // A missing clock buffer length falls back to bufferLength, so a single argument sizes
            // both data and clock sources.
            if (clockBufferLength == null)
                clockBufferLength = bufferLength;
            var dataSourceDescriptionBundles = new List<DataSourceDescriptionBundle>();
            // Single requires exactly one subclass of RawDataSourceSplitBase<TRawData> in that
            // base type's assembly; if there are none or several, it throws
            // InvalidOperationException. The scan runs on every call, but the split field is
            // assigned only once per instance.
            var rawDataSourceSplitType = typeof(RawDataSourceSplitBase<TRawData>).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RawDataSourceSplitBase<TRawData>))).Single();
            // Create property value bundles for all triggers using reflection.
            if(RawDataSourceSplit == null)
                RawDataSourceSplit = new(() => (RawDataSourceSplitBase<TRawData>)(GetRawDataSplitSourceParameters() == null ? Activator.CreateInstance(rawDataSourceSplitType, RawDataSource) : Activator.CreateInstance(rawDataSourceSplitType, RawDataSource, GetRawDataSplitSourceParameters())));
            // Each public or non-public instance property carrying RecordingValueAttribute
            // directly (inherit is false) becomes one bundle, with its metadata copied from the
            // attribute.
            foreach (var recordingValueProperty in rawDataSourceSplitType.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Where(prop => prop.IsDefined(typeof(RecordingValueAttribute), false)))
            {
                var recordingValueDescriptionBundle = new DataSourceDescriptionBundle();

                var attribute = (RecordingValueAttribute)recordingValueProperty.GetCustomAttribute(typeof(RecordingValueAttribute));

                // Joins the module name and the attribute text with no separator. For example,
                // name "Left" and description "Force" give "LeftForce".
                var pureDescription = BaseSensorModule.Name + attribute.Description;

                DataDescription dataDescription = DataDescription.CreateNew();
                dataDescription.Description = pureDescription;
                dataDescription.Classification = attribute.Classification;
                dataDescription.UnitOfMeasurement = attribute.UnitOfMeasurement;
                dataDescription.DataTypeId = attribute.DataTypeId;
                dataDescription.ClockSourceType = attribute.ClockSourceType;
                dataDescription.SensorIndex = attribute.SensorIndex;
                // Only this module's GUID is listed as the source device.
                dataDescription.ElectronicSourceDeviceIds = new List<string>
                {
                    BaseSensorModule.Information.GUID.ToString(),
                };

                // Resolving the source reads RawDataSourceSplit.Value, which builds the shared
                // split on first use, and then reads the attributed property from it. A property
                // value that is not an ISingleDataSource becomes null through the as cast.
                recordingValueDescriptionBundle.DataSource = new Lazy<RecordingSource>(() =>
                    new(recordingValueProperty.GetValue(RawDataSourceSplit.Value) as ISingleDataSource, dataDescription, bufferLength, false));

                // Buffer size and sample period are set only when the attribute requests buffered
                // sampling and this instance implements IBufferSampling. Otherwise they keep their
                // DataDescription defaults.
                if (attribute.IsBufferedSampling)
                {
                    if (this is IBufferSampling bufferSampling)
                    {
                        // When the attribute names an interface assignable to IBufferSampling,
                        // BufferSize and SampleRate are read by reflection through that interface
                        // type. The casts unbox, so those properties must be exactly int and
                        // double.
                        if (attribute.BufferInterfaceType != null && typeof(IBufferSampling).IsAssignableFrom(attribute.BufferInterfaceType))
                        {
                            dataDescription.BufferSize = (int)attribute.BufferInterfaceType.GetProperty("BufferSize").GetValue(this);
                            // The sample period is the reciprocal of the rate; for example, a rate
                            // of 250 gives 1/250 = 0.004 seconds.
                            dataDescription.SamplePeriod = TimeSpan.FromSeconds(1d / (double)attribute.BufferInterfaceType.GetProperty("SampleRate").GetValue(this));
                        }
                        else
                        {
                            dataDescription.BufferSize = bufferSampling.BufferSize;
                            dataDescription.SamplePeriod = TimeSpan.FromSeconds(1d / bufferSampling.SampleRate);
                        }
                    }
                }

                recordingValueDescriptionBundle.Description = dataDescription;

                dataSourceDescriptionBundles.Add(recordingValueDescriptionBundle);
            }
            // Parent nodes also expose clocks. The split is given the child count plus one for
            // this module, so three child addresses pass 4. All clock bundles from this call share
            // one lazily built ClockPeripheralSplit.
            if (this is IParentNode parentNode)
            {
                var peripheralAddresses = BaseSensorModule.BrameNiaClient.GetChildAddressesFromNetworkAddress(BaseSensorModule.NetworkAddress);
                var clockPeripheralSplit = new Lazy<ClockPeripheralSplit>(() => new ClockPeripheralSplit(parentNode.ClockPeripherals, peripheralAddresses.Length + 1));
                
                var clockDataSourceDescriptionBundle = new DataSourceDescriptionBundle();
                
                var dataDescriptionParent = DataDescription.CreateNew();
                dataDescriptionParent.Description = BaseSensorModule.Name + "Clock";
                dataDescriptionParent.Classification = DataClassification.Clock;
                dataDescriptionParent.UnitOfMeasurement = "ticks";
                // A fixed data type id for this module's own clock entry. The child clock entries
                // below use a different fixed id.
                dataDescriptionParent.DataTypeId = Guid.Parse("1c11e712-c7b1-4557-9858-a0e43e6854ec");
                dataDescriptionParent.ClockSourceType = ClockType.DateTime;
                dataDescriptionParent.ElectronicSourceDeviceIds = [BaseSensorModule.Information.GUID.ToString(),];
                // On first resolve, this picks the split output whose current Output.Key equals
                // this module's network address and wraps it in ClockPeripheralSplitConverter.
                // Single throws unless exactly one output matches.
                clockDataSourceDescriptionBundle.DataSource = new Lazy<RecordingSource>(() =>
                    new(new ClockPeripheralSplitConverter(
                        (ISingleDataSource<KeyValuePair<ushort, long>>)clockPeripheralSplit.Value.Outputs.Where(o => o is ISingleDataSource<KeyValuePair<ushort, long>> dataSource && dataSource.Output.Key == BaseSensorModule.NetworkAddress).Single()), dataDescriptionParent, clockBufferLength, true));
                clockDataSourceDescriptionBundle.Description = dataDescriptionParent;
                dataSourceDescriptionBundles.Add(clockDataSourceDescriptionBundle);

                // Each child's name and GUID are read from ConnectedSensorModules now, while the
                // list is built. Its split output is matched by address only when the source is
                // resolved.
                foreach (var connectedDeviceAddress in peripheralAddresses)
                {
                    var clockPeripheralBundle = new DataSourceDescriptionBundle();

                    var dataDescription = DataDescription.CreateNew();
                    dataDescription.Description = $"{BaseSensorModule.BrameNiaClient.ConnectedSensorModules[connectedDeviceAddress].Name}ClockPeripheral";
                    dataDescription.Classification = DataClassification.Clock;
                    dataDescription.UnitOfMeasurement = "ticks";
                    dataDescription.DataTypeId = Guid.Parse("5d69f34c-aada-480a-a9d2-7b5c60e48653");
                    dataDescription.ClockSourceType = ClockType.DateTime;
                    dataDescription.ElectronicSourceDeviceIds = [BaseSensorModule.BrameNiaClient.ConnectedSensorModules[connectedDeviceAddress].Information.GUID.ToString()
                    ];
                    clockPeripheralBundle.DataSource = new Lazy<RecordingSource>(() => new(
                            new ClockPeripheralSplitConverter((ISingleDataSource<KeyValuePair<ushort, long>>)clockPeripheralSplit.Value.Outputs.Where(o => o is ISingleDataSource<KeyValuePair<ushort, long>> dataSource && dataSource.Output.Key == connectedDeviceAddress).Single()), dataDescription, clockBufferLength, true));
                    clockPeripheralBundle.Description = dataDescription;

                    dataSourceDescriptionBundles.Add(clockPeripheralBundle);
                }
            }
            // Subclass extras come last, after every reflected and clock bundle.
            foreach (var additionalRecordingValues in GetAdditionalRecordingValues(bufferLength, clockBufferLength))
            {
                dataSourceDescriptionBundles.Add(additionalRecordingValues);
            }
            return dataSourceDescriptionBundles;
        }

        #region Blobs
        /// <summary>
        /// The request payload is 8 bytes: address, then length, each as a little-endian uint32
        /// from BinaryWriter. For example, address 256 and length 232 give 00 01 00 00 E8 00 00 00.
        /// </summary>
        public virtual Task<ValueResponse<IndexedSubArray<byte>>> GetBlobBytesAsync(uint address, uint length)
        {
            using var writer = new BinaryWriter(new MemoryStream());

            writer.Write(address);
            writer.Write(length);

            // The payload array is taken before the using declaration disposes the writer at the
            // end of the method.
            return BaseSensorModule.SendCommonRequestAsync<IndexedSubArray<byte>>(CommonCommand.GetBlob, ((MemoryStream)writer.BaseStream).ToArray());
        }

        /// <inheritdoc/>
        public virtual async Task<int> ReadAndVerifyEntireBlobAsync(IProgress<double> progress = null)
        {
            // Streaming stays paused for the whole read. The returned disposable is disposed when
            // this block exits, including on the early returns.
            using (await BaseSensorModule.PauseStreamAsync())
            {
                progress?.Report(0.05);
                // A BlobSize of zero is treated as not yet known and triggers one information
                // request. If that request fails, the size stays zero and Empty is returned below.
                if (BaseSensorModule.Blob.Information.BlobSize == 0)
                {
                    var blobInformationResponse = await GetBlobInformationAsync();
                    if (blobInformationResponse.IsSuccessful)
                    {
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose, "Got blob information");
                        }

                        BaseSensorModule.Blob.Information = blobInformationResponse.Value;
                    }
                    else
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, $"Did not get blob information when reading entire blob {GetType().Name} ({BaseSensorModule.NetworkAddress})");
                        }
                    }
                }

                // Sized to the full blob. Any range that no chunk fills stays zero.
                var blobBytes = new byte[BaseSensorModule.Blob.Information.BlobSize];

                progress?.Report(0.1);

                var readBlobTaskList = new List<Task<ValueResponse<IndexedSubArray<byte>>>>();

                // An empty blob returns Empty before any chunk request is sent.
                if (blobBytes.Length == 0)
                {
                    return (int)ReadAndVerifyResult.Empty;
                }
                // With a progress reporter, each chunk read gets a continuation that advances
                // progress. The lock keeps progressMap updates consistent, because continuations
                // can run on different threads.
                if (progress != null)
                {
                    var taskList = new List<Task>();

                    double progressMap = 0.1;
                    // Ceiling division gives the chunk count. For BlobSize 1000 and BlobBufferSize
                    // 256, 1000/256 = 3, plus 1 for the remainder, gives 4 chunks and steps of
                    // (0.9 - 0.1)/4 = 0.2.
                    var numberOfIterations = BaseSensorModule.Blob.Information.BlobSize / BaseSensorModule.Blob.Information.BlobBufferSize;
                    if (BaseSensorModule.Blob.Information.BlobSize % BaseSensorModule.Blob.Information.BlobBufferSize != 0)
                    {
                        numberOfIterations++;
                    }
                    var progressStep = (0.9 - progressMap) / numberOfIterations;

                    object syncObject = new object();

                    var length = BaseSensorModule.Blob.Information.BlobBufferSize;
                    // In that example, chunks start at 0, 256, 512 and 768 with lengths 256, 256,
                    // 256 and min(1000 - 768, 256) = 232. Length is recomputed before each
                    // request, so the last chunk never runs past BlobSize.
                    for (uint address = 0; address < BaseSensorModule.Blob.Information.BlobSize; address += length)
                    {
                        length = Math.Min(BaseSensorModule.Blob.Information.BlobSize - address, BaseSensorModule.Blob.Information.BlobBufferSize);

                        //need to scope here, otherwise the local variables may change
                        Task<ValueResponse<IndexedSubArray<byte>>> readBlobBytesTask = GetBlobBytesAsync(address, length);

                        // The continuation runs whether the read succeeds, faults or is cancelled.
                        // Only these continuations are awaited in this branch; the read results
                        // are gathered from readBlobTaskList below.
                        var progressResultTask = readBlobBytesTask.ContinueWith(t =>
                        {
                            lock (syncObject)
                            {
                                progressMap += progressStep;
                                progress?.Report(progressMap);
                            }
                        });
                        readBlobTaskList.Add(readBlobBytesTask);
                        taskList.Add(progressResultTask);
                    }

                    await Task.WhenAll(taskList);
                }
                else
                {
                    // Without a reporter, the chunking is the same and all requests are started
                    // before any is awaited.
                    var length = BaseSensorModule.Blob.Information.BlobBufferSize;
                    for (uint address = 0; address < BaseSensorModule.Blob.Information.BlobSize; address += length)
                    {
                        length = Math.Min(BaseSensorModule.Blob.Information.BlobSize - address, BaseSensorModule.Blob.Information.BlobBufferSize);

                        readBlobTaskList.Add(GetBlobBytesAsync(address, length));
                    }
                }

                // All chunk requests run concurrently. WhenAll returns them in request order, but
                // placement below uses each response's own Index.
                var results = await Task.WhenAll(readBlobTaskList);

                progress?.Report(0.9);

                // The device CRC is fetched after all chunks. A timeout here returns Timeout
                // before any bytes are assembled.
                var responseCrc = await GetBlobCrcAsync();

                if (responseCrc.IsTimeout)
                    return (int)ReadAndVerifyResult.Timeout;

                var crcValue = responseCrc.Value;
                
                // Chunks that timed out, carry no bytes, or would fall outside the buffer are
                // skipped, leaving zeros in their range; the CRC comparison below then decides the
                // result.
                foreach (var response in results)
                {
                    if (response.IsTimeout)
                    {
                        continue;
                    }

                    var subArray = response.Value?.SubArray;
                    if (subArray == null)
                    {
                        continue;
                    }

                    long startIndex = (long)response.Value.Index;
                    if (startIndex < 0 || startIndex + subArray.Length > blobBytes.Length)
                    {
                        continue;
                    }
                    
                    Array.Copy(subArray, 0, blobBytes, (int)startIndex, subArray.Length);
                }

                progress?.Report(0.95);

                // CRC-16 CCITT over the whole assembled buffer is compared with the device's
                // value. Only on a match is the blob's unmodified copy replaced and Success
                // returned.
                var calculatedCrc = Crc16Ccitt.CalculateCrc16Ccitt(blobBytes);

                if (crcValue == calculatedCrc)
                {
                    BaseSensorModule.Blob.SetUnmodifiedBytes(blobBytes);
                    progress?.Report(1);
                    return (int)ReadAndVerifyResult.Success;
                }
                else
                {
                    return (int)ReadAndVerifyResult.ChecksumMismatch;
                }
            }
        }

        /// <summary>
        /// The payload holds Index as written by the BinaryWriter overload for its type, then the
        /// chunk length as a 4-byte little-endian uint, then the bytes. A 3-byte chunk therefore
        /// adds 4 + 3 bytes after the index.
        /// </summary>
        protected virtual Task<ValueResponse<int>> WriteBlobBytesAsync(IndexedSubArray<byte> bytesToWrite)
        {
            using var writer = new BinaryWriter(new MemoryStream());
            
            // Build the request parameters: index + 4 byte length + subarray bytes
            writer.Write(bytesToWrite.Index);
            writer.Write((uint)bytesToWrite.SubArray.Length);
            writer.Write(bytesToWrite.SubArray);
            
            return BaseSensorModule.SendCommonRequestAsync<int>(CommonCommand.SetBlob, ((MemoryStream)writer.BaseStream).ToArray());
        }

        /// <inheritdoc/>
        public virtual async Task<int> WriteAndVerifyBlobAsync(DateTime? updatedTime = null, IProgress<double> progress = null)
        {
            // Flash storage is redirected to the full-blob write, which erases first. The redirect
            // comes before writeSpecificBlobSemaphore is taken, because the forced write acquires
            // that same semaphore, which allows one holder and is not reentrant.
            if (BaseSensorModule.Blob.Information.StorageType == BlobStorageType.Flash)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Start. Storage is flash, changing to write entire blob instead.");
                }
                return await WriteAndVerifyEntireBlobForcedAsync(progress);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Start. Waiting for {nameof(writeSpecificBlobSemaphore)}");
            }

            progress?.Report(0.05);
            // Serializes with the other public blob writers. The finally block releases it on
            // every return path, including each negative code.
            await writeSpecificBlobSemaphore.WaitAsync();
            progress?.Report(0.1);
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, $"Entering {nameof(writeSpecificBlobSemaphore)}");
            }
            try
            {
                using (await BaseSensorModule.PauseStreamAsync())
                {
                    progress?.Report(0.15);
                    var timeout = TimeSpan.FromSeconds(60);

                    // The device CRC is requested with retries for up to 60 seconds. If no
                    // successful response arrives, -4 is returned.
                    var crcResponse = await RequestWithRetriesAsync(GetBlobCrcAsync, timeout);

                    progress?.Report(0.2);

                    if (!crcResponse.IsSuccessful)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned -4");
                        }

                        return -4;
                    }

                    var crcOutputValue = crcResponse.Value;

                    // Compares the device CRC with the CRC of the unmodified local copy, because
                    // only the differences from that copy are sent. A mismatch returns -1 before
                    // anything is written.
                    var crcOurValue = BaseSensorModule.Blob.GetCrcUnmodifiedBlob();

                    if (crcOutputValue != crcOurValue)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned -1");
                        }

                        return -1;
                    }
                    // Updated before the differences are computed, so any bytes this changes are
                    // included in them.
                    BaseSensorModule.Blob.Container.UpdateLastModified(updatedTime);
                    var blobByteDifferences = BaseSensorModule.Blob.GetWritableBlobBytesDifferences();

                    progress?.Report(0.25);

                    var index = 0d;
                    // Differences are written one at a time, in order, each retried for up to 60
                    // seconds. The first one that still fails returns -3, and the earlier chunks
                    // remain written on the device.
                    foreach (var blobByteDifference in blobByteDifferences)
                    {
                        var response = await RequestWithRetriesAsync(() => WriteBlobBytesAsync(blobByteDifference), timeout);

                        progress?.Report(0.25 + NumberOperations.Map(++index / blobByteDifferences.Count, 0, 1, 0, 0.65));

                        if (!response.IsSuccessful)
                        {
                            if (Log.CheckLogLevel(LogLevel.Debug))
                            {
                                Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned -3");
                            }

                            return -3;
                        }
                    }
                    // After writing, the device CRC must equal the CRC of the entire current local
                    // blob. -5 is returned if it cannot be read, and -2 if it differs.
                    var writtenCRCResponse = await RequestWithRetriesAsync(GetBlobCrcAsync, timeout);

                    var crcUnmodifiedBlob = BaseSensorModule.Blob.GetCrcEntireBlob();

                    if (!writtenCRCResponse.IsSuccessful)
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned -5");
                        }

                        return -5;
                    }
                    progress?.Report(0.95);
                    if (writtenCRCResponse.Value == crcUnmodifiedBlob)
                    {
                        // On a match, each written chunk is copied into the array returned by
                        // GetUnmodifiedBytes at its own Index.
                        foreach (var blobByteDifference in blobByteDifferences)
                        {
                            Array.Copy(blobByteDifference.SubArray, 0, BaseSensorModule.Blob.GetUnmodifiedBytes(), (int)blobByteDifference.Index, blobByteDifference.SubArray.Length);
                        }

                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned 0");
                        }
                        progress?.Report(1);
                        return (int)ReadAndVerifyResult.Success;
                    }
                    else
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, $"{nameof(WriteAndVerifyBlobAsync)}() Returned -2");
                        }
                        return -2;
                    }
                }
            }
            finally
            {
                writeSpecificBlobSemaphore.Release();
            }
        }

        /// <inheritdoc/>
        public virtual async Task<int> WriteAndVerifyEntireBlobForcedAsync(IProgress<double> progress = null)
        {
            // Unlike WriteAndVerifyBlobAsync, no device CRC check is made before writing; the
            // whole writable blob is sent.
            progress?.Report(0.05);
            await writeSpecificBlobSemaphore.WaitAsync();
            progress?.Report(0.1);
            try
            {
                using (await BaseSensorModule.PauseStreamAsync())
                {
                    var timeout = TimeSpan.FromSeconds(60);
                    // Flash storage is erased first, with retries for up to 60 seconds.
                    if (BaseSensorModule.Blob.Information.StorageType == BlobStorageType.Flash)
                    {
                        progress?.Report(0.11);
                        await RequestWithRetriesAsync(() => BaseSensorModule.SendCommonRequestAsync<int>(CommonCommand.EraseBlob), timeout);
                        progress?.Report(0.14);
                    }
                    progress?.Report(0.15);
                    BaseSensorModule.Blob.Container.UpdateLastModified();
                    var blobBytesSplit = BaseSensorModule.Blob.GetWritableEntireBlobBytes();
                    progress?.Report(0.2);
                    var index = 0d;
                    foreach (var blobByteSubArray in blobBytesSplit)
                    {
                        // Each chunk is sent in order with retries for up to 60 seconds. Whether
                        // the write worked is decided only by the CRC comparison below.
                        var response = await RequestWithRetriesAsync(() => WriteBlobBytesAsync(blobByteSubArray), timeout);

                        progress?.Report(0.2 + NumberOperations.Map(++index / blobBytesSplit.Count, 0, 1, 0, 0.7));
                    }

                    // The local CRC covers the entire blob. If the device CRC differs, -1 is
                    // returned and the unmodified bytes are left as they were.
                    var crcOurValue = BaseSensorModule.Blob.GetCrcEntireBlob();

                    var outputResponse = await RequestWithRetriesAsync(GetBlobCrcAsync, timeout);

                    var crcOutputValue = outputResponse.Value;
                    progress?.Report(0.95);
                    if (crcOutputValue == crcOurValue)
                    {
                        foreach (var blobByteSubArray in blobBytesSplit)
                        {
                            Array.Copy(blobByteSubArray.SubArray, 0, BaseSensorModule.Blob.GetUnmodifiedBytes(), (int)blobByteSubArray.Index, blobByteSubArray.SubArray.Length);
                        }
                        progress?.Report(1);
                        return (int)ReadAndVerifyResult.Success;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            finally
            {
                writeSpecificBlobSemaphore.Release();
            }
        }

        /// <inheritdoc/>
        public async virtual Task<int> WriteUnmodifiedBlobBytesAsync(IProgress<double> progress = null)
        {
            // Takes the semaphore around the protected array overload, which does not take it
            // itself.
            await writeSpecificBlobSemaphore.WaitAsync();

            try
            {
                return await WriteBlobBytesAsync(BaseSensorModule.Blob.GetUnmodifiedBytes(), progress);
            }
            finally
            {
                writeSpecificBlobSemaphore.Release();
            }
        }

        public async virtual Task<int> WriteEmptyBlobAsync(IProgress<double> progress = null)
        {
            // Resets the unmodified bytes before writing them. That reset happens outside the
            // semaphore, which WriteUnmodifiedBlobBytesAsync takes.
            BaseSensorModule.Blob.InitializeUnmodifiedBlobBytes();
            return await WriteUnmodifiedBlobBytesAsync(progress);
        }

        /// <inheritdoc/>
        protected async virtual Task<int> WriteBlobBytesAsync(byte[] blobBytes, IProgress<double> progress = null)
        {
            progress?.Report(0.05);
            using (await BaseSensorModule.PauseStreamAsync())
            {
                try
                {
                    progress?.Report(0.1);
                    var timeout = TimeSpan.FromSeconds(60);

                    // Blob information is fetched when BlobSize is zero, because StorageType and
                    // BlobBufferSize below come from it. If the request fails, the current values
                    // are kept.
                    if (BaseSensorModule.Blob.Information.BlobSize == 0)
                    {
                        //getting information if for some reason it has not been set (can happen that command was sent before the blob bytes has been read)
                        var blobInformationResponse = await RequestWithRetriesAsync(GetBlobInformationAsync, timeout);
                        if (blobInformationResponse.IsSuccessful)
                        {
                            BaseSensorModule.Blob.Information = blobInformationResponse.Value;
                        }
                    }

                    if (BaseSensorModule.Blob.Information.StorageType == BlobStorageType.Flash)
                    {
                        progress?.Report(0.11);
                        await RequestWithRetriesAsync(() => BaseSensorModule.SendCommonRequestAsync<int>(CommonCommand.EraseBlob), timeout);
                        progress?.Report(0.14);
                    }

                    var blobBytesList = new List<IndexedSubArray<byte>>();

                    // The capacity of one chunk, because the list is cleared and refilled for each
                    // chunk.
                    List<byte> blobByteList = new List<byte>((int)BaseSensorModule.Blob.Information.BlobBufferSize);

                    for (uint index = 0; index < blobBytes.Length; index++)
                    {
                        // Each multiple of BlobBufferSize starts a new chunk and closes the
                        // previous one with the bytes gathered so far. For 600 bytes and a buffer
                        // size of 256, chunks start at 0, 256 and 512, and the first two get 256
                        // bytes each.
                        if (index % BaseSensorModule.Blob.Information.BlobBufferSize == 0)
                        {
                            if (blobBytesList.Count > 0)
                            {
                                var previousBlobBytes = blobBytesList.Last();

                                if (previousBlobBytes != null)
                                {
                                    previousBlobBytes.SubArray = blobByteList.ToArray();
                                    blobByteList.Clear();
                                }
                            }

                            var blobBytesListItem = new IndexedSubArray<byte> { Index = index };
                            blobBytesList.Add(blobBytesListItem);
                        }

                        blobByteList.Add(blobBytes[index]);
                    }

                    // The last chunk is closed here, taking the remaining 600 - 512 = 88 bytes in
                    // that example. An empty input creates no chunks, so nothing is written.
                    var lastItem = blobBytesList.LastOrDefault();

                    if (lastItem != null)
                    {
                        lastItem.SubArray = blobByteList.ToArray();
                    }

                    progress?.Report(0.2);

                    var index2 = 0d;
                    foreach (var blobByteSubArray in blobBytesList)
                    {
                        // Chunks are written in order, each retried for up to 60 seconds.
                        var response = await RequestWithRetriesAsync(() => WriteBlobBytesAsync(blobByteSubArray), timeout);

                        progress?.Report(0.2 + NumberOperations.Map(++index2 / blobBytesList.Count, 0, 1, 0, 0.9));
                    }

                    // Verification compares the device CRC with the CRC of the blob's unmodified
                    // local copy, and returns ChecksumMismatch if they differ.
                    var crcUnmodifiedBlob = BaseSensorModule.Blob.GetCrcUnmodifiedBlob();

                    var output = await RequestWithRetriesAsync(GetBlobCrcAsync, timeout);
                    var crcOutputValue = output.Value;

                    progress?.Report(0.95);

                    if (crcOutputValue == crcUnmodifiedBlob)
                    {
                        progress?.Report(1);
                        return (int)ReadAndVerifyResult.Success;
                    }
                    else
                    {
                        return (int)ReadAndVerifyResult.ChecksumMismatch;
                    }
                }
                finally
                {
                }
            }
        }

        /// <inheritdoc/>
        public virtual Task<ValueResponse<ushort>> GetBlobCrcAsync()
        {
            // The CRC request carries no parameters.
            return BaseSensorModule.SendCommonRequestAsync<ushort>(CommonCommand.GetBlobCrc, Array.Empty<byte>());
        }

        /// <inheritdoc/>
        public virtual Task<ValueResponse<Common.Blob.BlobInformation>> GetBlobInformationAsync()
        {
            // The information request carries no parameters, and its response type is the common
            // BlobInformation.
            return BaseSensorModule.SendCommonRequestAsync<Common.Blob.BlobInformation>(CommonCommand.GetBlobInformation, Array.Empty<byte>());
        }

        /// <summary>
        /// Sends a task to the sensor repeatedly until either a successful response is returned OR the timeout has passed.
        /// </summary>
        /// <typeparam name="T">The type of the value response wrapped in a Task object/></typeparam>
        /// <param name="requestTask">Task to execute repeatedly</param>
        /// <param name="timeout">Minimum time in which to send the firmware command repeatedly.</param>
        /// <returns>A task containing the sensor's response.</returns>
        private static async Task<ValueResponse<T>> RequestWithRetriesAsync<T>(Func<Task<ValueResponse<T>>> requestTask, TimeSpan timeout)
        {
            // At least one request is always made. Failures are retried at once, with no delay,
            // until one succeeds or more than timeout has passed since the first call; the last
            // response is returned either way.
            var timeoutBaseTime = DateTime.UtcNow;

            var response = await requestTask();
            while (!response.IsSuccessful)
            {
                // Elapsed time is checked only after a failed response, so a slow final request
                // can end well past the timeout.
                if (DateTime.UtcNow - timeoutBaseTime > timeout)
                {
                    break;
                }
                response = await requestTask();
            }

            return response;
        }

        #endregion
    }
}
