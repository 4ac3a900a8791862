/*
 * Drives one Pacman sensor module: it decodes streamed packets into accelerometer, raw ADC,
 * temperature and relative-humidity data sources, handles module-specific command replies, and
 * offers polled temperature and humidity requests. Each accelerometer channel feeds a
 * SubtractConstant offset stage, and all three stages feed one LinearCombination per axis.
 * UpdateCalibrationValues loads those offsets and coefficient rows from the blob's calibration
 * sets. SetUpForStreaming turns the enabled-channel flags into the active index list that
 * HandleStreaming uses to lay out accelerometer payload; the constructor calls it last so that
 * list exists before any packet arrives.
 */
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Electronics.Pacman
{
    public class PacmanSensor : SensorModuleType<PacmanRawData, PacmanStartStreamParameters>, IFirmwareUpdateIap, IFirmwareUpdateIsp,
        IAccelerometerSource, ISensorSource, IBufferSampling, ITemperatureSource, IRelativeHumiditySource, IRawAdcSource,
        IExpectedDevices, IToolIdentification, INeedAccelerometerCalibration
    {
        /// <summary>
        /// maximum payload size - 8  
        /// Otherwise Edge will assert. Because serial packet length is wrong.
        /// </summary>
        int IFirmwareUpdateIap.PacketSize => 512;

        public byte IspProtocol { get; }

        /// <summary>
        /// Static, so every instance shares one read-only map with a single entry.
        /// </summary>
        public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            { "168141", "Pacman" }
        });

        public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

        /// <summary>
        /// Initialized with new() so the constructor's SetUpForStreaming call has parameters to
        /// read. Replacing the parameters does not rebuild the active channel list until
        /// SetUpForStreaming runs again.
        /// </summary>
        public override PacmanStartStreamParameters StartStreamParameters { get; set; } = new();

        public PacmanSensor(ISensorModule baseSensorModule) : base(baseSensorModule)
        {
            Accelerometer = new Accelerometer(3);
            Sensors.Add(Accelerometer);
            _accelerometerChannels = Accelerometer.Channels.ToArray();
            // A single-element array, so only sensor index 0 passes the range checks in
            // GetXFromSensorIndex and its siblings.
            NumberOfAccelerometerSensorChannels = [3];
            // Offsets start at 0. Each combination starts with weight 1 on its own axis and 0 on
            // the others, so before calibration each axis output follows only its own channel.
            xOffset = new SubtractConstant(_accelerometerChannels[0], 0);
            yOffset = new SubtractConstant(_accelerometerChannels[1], 0);
            zOffset = new SubtractConstant(_accelerometerChannels[2], 0);
            xSource = new LinearCombination([1, 0, 0, 0], true, xOffset, yOffset, zOffset);
            ySource = new LinearCombination([0, 1, 0, 0], true, xOffset, yOffset, zOffset);
            zSource = new LinearCombination([0, 0, 1, 0], true, xOffset, yOffset, zOffset);
            temperatureDataSource = new DataSource<double>();
            relativeHumidityDataSource = new DataSource<double>();
            // PollTemperature is passed as a delegate; calling it sends a
            // GetTemperatureAndHumidity request and adds the temperature when the request
            // succeeds.
            temperatureSensorSources = [new TemperatureSensorSource(temperatureDataSource, TemperatureSensorPosition.PcbSurface, true, PollTemperature)];
            rawAdcSources = [new(), new(), new(), new()];
            // Names AdcRaw0 to AdcRaw3 follow list position, matching the recording names used by
            // PacmanRawDataSourceSplit.
            rawAdcSensorSources = rawAdcSources.Select((source, index) => new RawAdcSensorSource(source, $"AdcRaw{index}")).ToList();
            SetUpForStreaming();
        }

        #region IAccelerometerSource

        /// <summary>
        /// Both interfaces read StartStreamParameters on every access, so they always reflect the
        /// current parameters.
        /// </summary>
        double IAccelerometerSource.SampleRate => StartStreamParameters.SampleRate;

        int IAccelerometerSource.BufferSize => StartStreamParameters.BufferSize;

        public Accelerometer Accelerometer { get; set; }

        #endregion IAccelerometerSource

        #region IBufferSampling

        double IBufferSampling.SampleRate => StartStreamParameters.SampleRate;

        int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;

        #endregion IBufferSampling

        #region ISensorSource

        private int[] _activeAccelerometerChannelIndexes;

        ISingleDataSource<double> IAccelerometerSource.X => xSource;

        ISingleDataSource<double> IAccelerometerSource.Y => ySource;

        ISingleDataSource<double> IAccelerometerSource.Z => zSource;

        ISingleDataSource<double> IAccelerometerSource.GetXFromSensorIndex(int index)
        {
            // Only index 0 is in range, and every valid index returns the same xSource.
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }
            return xSource;
        }

        ISingleDataSource<double> IAccelerometerSource.GetYFromSensorIndex(int index)
        {
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }
            return ySource;
        }

        ISingleDataSource<double> IAccelerometerSource.GetZFromSensorIndex(int index)
        {
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }
            return zSource;
        }

        private readonly SensorChannel[] _accelerometerChannels;

        private readonly LinearCombination xSource;
        private readonly SubtractConstant xOffset;
        private readonly LinearCombination ySource;
        private readonly SubtractConstant yOffset;
        private readonly LinearCombination zSource;
        private readonly SubtractConstant zOffset;

        public int[] NumberOfAccelerometerSensorChannels { get; }

        #endregion ISensorSource

        #region ITemperatureSource

        private readonly List<TemperatureSensorSource> temperatureSensorSources;

        IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;

        IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources()
        {
            return temperatureSensorSources;
        }

        #endregion ITemperatureSource

        #region IRelativeHuminitySource

        private readonly DataSource<double> relativeHumidityDataSource;

        ISingleDataSource<double> IRelativeHumiditySource.RelativeHumidity => relativeHumidityDataSource;

        bool IRelativeHumiditySource.IsPollable => true;

        #endregion IRelativeHuminitySource

        #region IRawAdcSource

        private readonly List<RawAdcSensorSource> rawAdcSensorSources;
        private readonly DataSource<double>[] rawAdcSources;

        IReadOnlyCollection<RawAdcSensorSource> IRawAdcSource.Sources => rawAdcSensorSources;

        IEnumerable<ISensorSourceWithDescription> IRawAdcSource.GetAllSources()
        {
            return rawAdcSensorSources;
        }

        #endregion IRawAdcSource

        private readonly DataSource<double> temperatureDataSource;

        /// <summary>
        /// Decodes replies to this module's own commands. A GetTemperatureAndHumidity reply carries
        /// three little-endian UInt16 values: temperature, humidity and status, read in that order.
        /// </summary>
        public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
        {
            switch ((PacmanCommand)command)
            {
                case PacmanCommand.GetTemperatureAndHumidity:
                    var temperatureSample = binaryReader.ReadUInt16();
                    var relativeHumiditySample = binaryReader.ReadUInt16();
                    var status = binaryReader.ReadUInt16();

                    // The raw pair is passed on with temperature at index 0 and humidity at index
                    // 1, the order that GetTemperatureAndRelativeHumidityAsync relies on.
                    ushort[] value = new ushort[] { temperatureSample, relativeHumiditySample };
                    BaseSensorModule.HandleResponse(packet, status, value, 0);
                    break;
                case PacmanCommand.GetToolIdentification:
                case PacmanCommand.SetToolIdentification:
                case PacmanCommand.GetToolName:
                case PacmanCommand.SetToolName:
                    ToolIdentificationCommandHandler.HandleToolIdentificationResponse(packet, command, binaryReader, BaseSensorModule);
                    break;
                case PacmanCommand.GetNumberOfExpectedDevices:
                case PacmanCommand.SetNumberOfExpectedDevices:
                    ExpectedDevicesCommandHandler.HandleExpectedDevicesResponse(packet, command, binaryReader, BaseSensorModule);
                    break;
                // GetAdcResult replies are consumed without being passed to
                // BaseSensorModule.HandleResponse.
                case PacmanCommand.GetAdcResult:
                    break;
                default:
                    HandleUnknownCommand(packet, command, binaryReader);
                    break;
            }
        }

        /// <summary>
        /// Module notifications are ignored; nothing is read from binaryReader.
        /// </summary>
        public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
        {
        }

        /// <summary>
        /// Decodes one streaming packet. The layout is a UInt32 time in milliseconds, then optional
        /// accelerometer blocks, four ADC values, temperature and humidity, all UInt16. The reads
        /// must follow that order.
        /// </summary>
        public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
        {
            var relativeTime = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());

            // Only active channels get a buffer; inactive slots stay null in the array that goes
            // into PacmanRawData.
            var accelerometerRawSamples = new ushort[_accelerometerChannels.Length][];
            for (var channel = 0; channel < _activeAccelerometerChannelIndexes.Length; channel++)
            {
                accelerometerRawSamples[_activeAccelerometerChannelIndexes[channel]] = new ushort[StartStreamParameters.BufferSize];
            }

            // The fixed tail is 2 + 2 + 2 × 4 = 12 bytes for humidity, temperature and the four
            // ADCs. When no accelerometer payload is present, the buffers keep their default
            // zeros, and those zeros are still added to the channels below.
            if (binaryReader.BaseStream.Length - (binaryReader.BaseStream.Position + 2 + 2 + (2 * rawAdcSources.Length)) > 0) //Effectively testing if we have payload for accelerometer data.
            {
                // Payload is channel-major in ascending active index order. With BufferSize 100
                // and channels [0, 2] active, 100 samples for channel 0 come first, then 100 for
                // channel 2, 400 bytes in all.
                for (var channel = 0; channel < _activeAccelerometerChannelIndexes.Length; channel++)
                {
                    var actualChannelIndex = _activeAccelerometerChannelIndexes[channel];
                    for (var i = 0; i < StartStreamParameters.BufferSize; i++)
                    {
                        var accelerometerRawSample = binaryReader.ReadUInt16();
                        accelerometerRawSamples[actualChannelIndex][i] = accelerometerRawSample;
                    }
                }
            }

            for (var i = 0; i < StartStreamParameters.BufferSize; i++)
            {
                // Spreads the buffer back in time from the packet time. At SampleRate 1000 and
                // BufferSize 100 each step is 10,000 ticks, so sample 0 lands 100 ms before
                // relativeTime and sample 99 lands 1 ms before it.
                var sampleOffset = TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond / StartStreamParameters.SampleRate * (StartStreamParameters.BufferSize - i)));
                var sampleTicks = relativeTime.Subtract(sampleOffset).Ticks;
                foreach (var actualChannelIndex in _activeAccelerometerChannelIndexes)
                {
                    _accelerometerChannels[actualChannelIndex].AddValue(sampleTicks, accelerometerRawSamples[actualChannelIndex][i]);
                }
            }

            // ADC, temperature and humidity values all take the packet's own time, not a
            // per-sample time.
            var adcValues = new ushort[rawAdcSources.Length];
            //Reading the ADC
            for (var adc = 0; adc < adcValues.Length; adc++)
            {
                adcValues[adc] = binaryReader.ReadUInt16();
                rawAdcSources[adc].AddData(adcValues[adc], relativeTime.Ticks);
            }

            var temperatureRawSample = binaryReader.ReadUInt16();
            temperatureDataSource.AddData(CalculateTemperature(temperatureRawSample), relativeTime.Ticks);


            var relativeHumidityRawSample = binaryReader.ReadUInt16();
            relativeHumidityDataSource.AddData(CalculateRelativeHumidity(relativeHumidityRawSample), relativeTime.Ticks);

            // A PacmanRawData record is built only after something has created the lazy raw
            // source; until then no raw records are added.
            if (_rawDataSource.IsValueCreated)
            {
                _rawDataSource.Value.AddData(new PacmanRawData(relativeTime, accelerometerRawSamples, adcValues, temperatureRawSample, relativeHumidityRawSample), relativeTime.Ticks);
            }
        }

        /// <summary>
        /// Converts the enabled flags into indexes, so [true, false, true] gives [0, 2].
        /// HandleStreaming relies on this list to size, read and place accelerometer payload.
        /// </summary>
        public override void SetUpForStreaming()
        {
            List<int> indexesList = new List<int>();
            for (var i = 0; i < StartStreamParameters.EnabledAccelerometerChannels.Length; i++)
            {
                if (StartStreamParameters.EnabledAccelerometerChannels[i])
                {
                    indexesList.Add(i);
                }
            }
            _activeAccelerometerChannelIndexes = indexesList.ToArray();
            // When no PacmanRawDataSourceSplit exists yet, nothing is pushed here.
            if (RawDataSourceSplitInstance is PacmanRawDataSourceSplit split)
            {
                split.SetActiveChannelIndexes(_activeAccelerometerChannelIndexes);
            }
        }

        /// <summary>
        /// Casts the command to its byte code and forwards it to the base overload.
        /// </summary>
        protected void SendCommand(PacmanCommand command, params byte[] data)
        {
            SendCommand((byte)command, data);
        }

        protected Task<ValueResponse<T>> SendRequestAsync<T>(PacmanCommand command, params byte[] data)
        {
            return SendRequestAsync<T>((byte)command, data);
        }

        /// <summary>
        /// Performs a poll command (or possibly a buffered results get-command)
        /// </summary>
        /// <returns>ValueResponse containing result and status</returns>
        public Task<ValueResponse<ushort[]>> GetTemperatureAndRelativeHumidityRawAsync()
        {
            return SendRequestAsync<ushort[]>(PacmanCommand.GetTemperatureAndHumidity);
        }

        /// <summary>
        /// The returned response is built from the raw one and gets converted values only when
        /// IsSuccessful is true.
        /// </summary>
        public async Task<ValueResponse<double[]>> GetTemperatureAndRelativeHumidityAsync()
        {
            var rawResult = await GetTemperatureAndRelativeHumidityRawAsync();
            var result = new ValueResponse<double[]>(rawResult);
            if (rawResult.IsSuccessful)
            {
                result.Value = new double[] { CalculateTemperature(rawResult.Value[0]), CalculateRelativeHumidity(rawResult.Value[1]) };
            }

            return result;
        }

        /// <summary>
        /// Maps the 16-bit reading onto -45 to 130: raw 0 gives -45, raw 65535 gives 130, and raw
        /// 32768 gives about 42.5. The product 175 * rawValue is at most 11,468,625, so the int
        /// multiplication cannot overflow.
        /// </summary>
        private static double CalculateTemperature(ushort rawValue)
        {
            return -45 + (175 * rawValue / 65535.0);
        }

        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage; raw 32768 gives about 0.5.
        /// </summary>
        private static double CalculateRelativeHumidity(ushort rawValue)
        {
            return (rawValue / 65535.0);
        }

        /// <summary>
        /// Performs a poll command (or possibly a buffered results get-command) and handles the raw temperature sample int time and value.
        /// </summary>
        private void PollTemperature()
        {
            // Runs without being awaited, so the caller returns at once. The value is added with
            // no explicit time, unlike streamed data, and an unsuccessful response adds nothing.
            Task.Run(async () =>
            {
                var temperatureAndHumidity = await GetTemperatureAndRelativeHumidityAsync();
                if (temperatureAndHumidity.IsSuccessful)
                {
                    temperatureDataSource.AddData(temperatureAndHumidity.Value[0]);
                }
            });
        }

        void IRelativeHumiditySource.Poll()
        {
            // Issues its own request and keeps only the humidity half of the reply; the
            // temperature in the same reply is not used.
            Task.Run(async () =>
            {
                var temperatureAndHumidity = await GetTemperatureAndRelativeHumidityAsync();
                if (temperatureAndHumidity.IsSuccessful)
                {
                    relativeHumidityDataSource.AddData(temperatureAndHumidity.Value[1]);
                }
            });
        }

        public override void UpdateCalibrationValues()
        {
            // Does nothing without calibration sets. Otherwise bias falls back to three zeros when
            // no accelerometer bias set exists; a bias set that is present needs at least three
            // values.
            if (BaseSensorModule.Blob.Container.Calibration != null && BaseSensorModule.Blob.Container.Calibration.Count > 0)
            {
                // Bias
                double[] bias;
                CalibrationSet biasSet = BaseSensorModule.Blob.Container.Calibration.Where(cs => cs.CalibrationSensorTypeId.GetValueOrDefault() == (int)BlobCalibrationSensorType.Accelerometer && cs.CalibrationTypeId.GetValueOrDefault() == (int)BlobCalibrationType.Bias).FirstOrDefault();
                if (biasSet?.Calibration == null)
                {
                    bias = new double[3];
                }
                else
                {
                    bias = biasSet.Calibration.ToArray();
                }

                // Calibration
                var valueSet = BaseSensorModule.Blob.Container.Calibration.Where(cs => cs.CalibrationSensorTypeId.GetValueOrDefault() == (int)BlobCalibrationSensorType.Accelerometer && cs.CalibrationTypeId == (int)BlobCalibrationType.Standard).FirstOrDefault()?.Calibration;
                // Without a standard accelerometer set the method returns, leaving the current
                // coefficients and offsets untouched.
                if (valueSet == null)
                {
                    return;
                }

                // The first 12 values go to CalibrationHelper.RotateMatrix together with the three
                // biases, and the result is read as three rows of four, one row per axis. The set
                // needs at least 15 values, since indexes 12 to 14 are the offsets.
                var accelerometerCalibrationMatrix = CalibrationHelper.RotateMatrix(valueSet.GetRange(0, 12).ToArray(), 3, bias[0], bias[1], bias[2]);

                double[] xCalibrationValues = accelerometerCalibrationMatrix.SubArray(0, 4);
                double[] yCalibrationValues = accelerometerCalibrationMatrix.SubArray(4, 4);
                double[] zCalibrationValues = accelerometerCalibrationMatrix.SubArray(8, 4);

                xSource.TrySetConstants(xCalibrationValues);
                ySource.TrySetConstants(yCalibrationValues);
                zSource.TrySetConstants(zCalibrationValues);
                // Offset
                xOffset.Constant = valueSet[12];
                yOffset.Constant = valueSet[13];
                zOffset.Constant = valueSet[14];
            }
        }

        /// <summary>
        /// Returns the active accelerometer indexes as an int[], the type
        /// PacmanRawDataSourceSplit.Init casts its first parameter to.
        /// </summary>
        protected override object GetRawDataSplitSourceParameters()
        {
            return _activeAccelerometerChannelIndexes;
        }

        /// <summary>
        /// Expected-device and tool-identification requests go to shared command handlers;
        /// HandleSpecificCommandResponse routes their replies to the same handlers.
        /// </summary>
        public Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync()
        {
            return ExpectedDevicesCommandHandler.GetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule);
        }

        public Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(byte expectedNumberOfConnectedDevices)
        {
            return ExpectedDevicesCommandHandler.SetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule, expectedNumberOfConnectedDevices);
        }

        /// <summary>
        /// Gets the tool identity value.
        /// </summary>
        /// <returns>The tool identity value</returns>
        public Task<ValueResponse<string>> GetToolIdAsync()
        {
            return ToolIdentificationCommandHandler.GetToolIdAsync(BaseSensorModule);
        }

        /// <summary>
        /// Sets the tool identity value.
        /// </summary>
        /// <param name="toolId">The tool identity value</param>
        public Task<ValueResponse<int>> SetToolIdAsync(string toolId)
        {
            return ToolIdentificationCommandHandler.SetToolIdAsync(BaseSensorModule, toolId);
        }

        /// <summary>
        /// Gets the tool name.
        /// </summary>
        /// <returns>The name value</returns>
        public Task<ValueResponse<string>> GetToolNameAsync()
        {
            return ToolIdentificationCommandHandler.GetToolNameAsync(BaseSensorModule);
        }

        /// <summary>
        /// Sets the tool name.
        /// </summary>
        /// <param name="name">The name value</param>
        public Task<ValueResponse<int>> SetToolNameAsync(string name)
        {
            return ToolIdentificationCommandHandler.SetToolNameAsync(BaseSensorModule, name);
        }
        #region INeedAccelerometerCalibration
        /// <summary>
        /// Builds a new single-element list on each access.
        /// </summary>
        IReadOnlyList<Accelerometer> INeedAccelerometerCalibration.Accelerometers => new List<Accelerometer>() { Accelerometer };

        bool INeedAccelerometerCalibration.IsOffsetCalibrationNeeded => false;

        IReadOnlyList<sbyte[]> INeedAccelerometerCalibration.References { get; }
        #endregion
    }
}
