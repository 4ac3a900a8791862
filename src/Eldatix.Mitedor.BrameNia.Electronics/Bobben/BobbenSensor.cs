/*
 * Drives one Bobben module: it turns streaming packets into timestamped accelerometer and
 * temperature values, handles module-specific command responses and builds the start-stream
 * parameter bytes. Accelerometer data flows from each raw channel through a SubtractConstant
 * offset into three LinearCombination sources that expose X, Y and Z. UpdateCalibrationValues
 * replaces both the offsets and the combination constants from the stored calibration.
 * Temperatures pass through one conversion function per sensor into two DataSource outputs.
 * StartStreamParameters is shared state: its BufferSize and SampleRate control how HandleStreaming
 * parses and timestamps each packet, so they must match the stream the module sends.
 */
#nullable enable

using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Electronics.Bobben
{
    public class BobbenSensor
        : SensorModuleType<BobbenRawData, BobbenStartStreamParameters>, IFirmwareUpdateIap, IAccelerometerSource, IBufferSampling, ITemperatureSource, IToolIdentification, INeedAccelerometerCalibration
    {
        public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            {"80881", "Bobben"}
        });

        public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

        int IFirmwareUpdateIap.PacketSize => 512;

        /// <summary>
        /// Fixed to [0, 1, 2]. It decides which samples HandleStreaming reads and which raw split
        /// outputs are marked active.
        /// </summary>
        private readonly int[] _activeAccelerometerChannelIndexes;
        private readonly SensorChannel[] _accelerometerChannels;

        private readonly List<TemperatureSensorSource> temperatureSensorSources = new List<TemperatureSensorSource>();
        private readonly DataSource<double>[] temperatureDataSources;

        public override BobbenStartStreamParameters StartStreamParameters { get; set; } = new();

        /// <summary>
        /// Builds the calibration chain. The starting offsets are 0, and each combination's
        /// constants select only its own axis. Until calibration is loaded, X, Y and Z therefore
        /// equal raw channels 0, 1 and 2.
        /// </summary>
        public BobbenSensor(ISensorModule baseSensorModule) : base(baseSensorModule)
        {
            Accelerometer = new Accelerometer(3);
            Sensors.Add(Accelerometer);
            _accelerometerChannels = Accelerometer.Channels.ToArray();
            _activeAccelerometerChannelIndexes = [0, 1, 2];
            NumberOfAccelerometerSensorChannels = [3];
            xOffset = new SubtractConstant(_accelerometerChannels[0], 0);
            yOffset = new SubtractConstant(_accelerometerChannels[1], 0);
            zOffset = new SubtractConstant(_accelerometerChannels[2], 0);
            xSource = new LinearCombination([1, 0, 0, 0], true, xOffset, yOffset, zOffset);
            ySource = new LinearCombination([0, 1, 0, 0], true, xOffset, yOffset, zOffset);
            zSource = new LinearCombination([0, 0, 1, 0], true, xOffset, yOffset, zOffset);
            // The digital sensor (centikelvin) and the thermistor, in the order the stream packet carries them.
            temperatureCalculationFunctions = [CalculateTemperature1, CalculateTemperature2];
            // The position in this array must match temperatureCalculationFunctions and the order
            // of the temperature values in the packet.
            temperatureDataSources = [new DataSource<double>(), new DataSource<double>()];
            temperatureSensorSources.Add(new TemperatureSensorSource(temperatureDataSources[0], TemperatureSensorPosition.PcbSurface));
            temperatureSensorSources.Add(new TemperatureSensorSource(temperatureDataSources[1], TemperatureSensorPosition.External));
        }

        double IAccelerometerSource.SampleRate => StartStreamParameters.SampleRate;
        int IAccelerometerSource.BufferSize => StartStreamParameters.BufferSize;
        double IBufferSampling.SampleRate => StartStreamParameters.SampleRate;
        int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;
        public Accelerometer Accelerometer { get; set; }

        // X coordinate in LAB coordinates
        ISingleDataSource<double> IAccelerometerSource.X => xSource;
        // Y coordinate in LAB coordinates
        ISingleDataSource<double> IAccelerometerSource.Y => ySource;
        // Z coordinate in LAB coordinates
        ISingleDataSource<double> IAccelerometerSource.Z => zSource;

        ISingleDataSource<double> IAccelerometerSource.GetXFromSensorIndex(int index)
        {
            // NumberOfAccelerometerSensorChannels has one entry, so only index 0 passes. Any other
            // index throws with the range "0-0". The X, Y and Z getters all return the single
            // combined source.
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

        /// <summary>
        /// Holds one entry per accelerometer sensor, giving that sensor's channel count; here that
        /// is one sensor with 3 channels.
        /// </summary>
        public int[] NumberOfAccelerometerSensorChannels { get; }

        private readonly LinearCombination xSource;
        private readonly LinearCombination ySource;
        private readonly LinearCombination zSource;

        private readonly SubtractConstant xOffset;
        private readonly SubtractConstant yOffset;
        private readonly SubtractConstant zOffset;

        private readonly Func<ushort, double>[] temperatureCalculationFunctions;


        IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;
        IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources()
        {
            return temperatureSensorSources;
        }

        /// <summary>
        /// Casts the raw command byte to BobbenCommand. Each case reads its payload fields in wire
        /// order before the 2-byte result code, then passes both on with offset 0.
        /// </summary>
        public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
        {
            var bobbenCommand = (BobbenCommand)command;
            var offset = 0;

            switch (bobbenCommand)
            {
                case BobbenCommand.GetTemperatureAndHumidity:
                    {
                        // The payload is temperature, humidity, then result code, 2 bytes each;
                        // reading them in another order would mix the values up.
                        var temperature = binaryReader.ReadUInt16();
                        var humidity = binaryReader.ReadUInt16();
                        var resultCode = binaryReader.ReadUInt16();
                        var temperatureAndHumidity = new ushort[] { temperature, humidity };

                        BaseSensorModule.HandleResponse(packet, resultCode, temperatureAndHumidity, offset);
                        break;
                    }
                case BobbenCommand.SetLedColor:
                    {
                        BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                        break;
                    }
                case BobbenCommand.GetLedColor:
                    {
                        // The LED colour arrives as 3 bytes (R, G, B), followed by the result
                        // code.
                        var rgb = binaryReader.ReadBytes(3);
                        var resultCode = binaryReader.ReadUInt16();

                        BaseSensorModule.HandleResponse(packet, resultCode, rgb, offset);
                        break;
                    }
                case BobbenCommand.SetStartupLedColor:
                    {
                        BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                        break;
                    }
                case BobbenCommand.GetStartupLedColor:
                    {
                        var rgb = binaryReader.ReadBytes(3);
                        var resultCode = binaryReader.ReadUInt16();

                        BaseSensorModule.HandleResponse(packet, resultCode, rgb, offset);
                        break;
                    }
                // Tool id and tool name traffic shares one handler, which receives the original
                // command byte.
                case BobbenCommand.GetToolId:
                case BobbenCommand.GetToolName:
                case BobbenCommand.SetToolId:
                case BobbenCommand.SetToolName:
                    ToolIdentificationCommandHandler.HandleToolIdentificationResponse(packet, command, binaryReader, BaseSensorModule);
                    break;
                case BobbenCommand.SetExpectedDevices:
                case BobbenCommand.GetExpectedDevices:
                    ExpectedDevicesCommandHandler.HandleExpectedDevicesResponse(packet, command, binaryReader, BaseSensorModule);
                    break;
                case BobbenCommand.GetAdcResult:
                    break;
                default:
                    // Any command not listed above goes to the generic unknown-command handling.
                    HandleUnknownCommand(packet, command, binaryReader);
                    break;
            }
        }

        public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
        {
        }

        /// <summary>
        /// Packet layout: a uint32 timestamp in milliseconds, then BufferSize frames of int16
        /// values (one per active channel), then two uint16 temperatures. The timestamp marks the
        /// end of the buffer, not its start.
        /// </summary>
        public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
        {
            var rawTimeStamp = binaryReader.ReadUInt32();
            var relativeTimeStamp = TimeSpan.FromMilliseconds(rawTimeStamp);
            var numberOfChannels = _accelerometerChannels.Length;

            // Sized by the total channel count; a slot stays null unless its index is active.
            var accelerometerSamples = new short[numberOfChannels][];

            for (int channelIndex = 0; channelIndex < _activeAccelerometerChannelIndexes.Length; channelIndex++)
            {
                accelerometerSamples[_activeAccelerometerChannelIndexes[channelIndex]] = new short[StartStreamParameters.BufferSize];
            }

            // Samples are read only if more than 4 bytes remain. Otherwise the arrays keep their
            // zero values, and those zeros are still added to the channels below. With BufferSize
            // 128 and 3 channels, a full payload after the timestamp is 768 sample bytes plus 4.
            if (binaryReader.BaseStream.Length - (binaryReader.BaseStream.Position + 2 /* Two bytes for temperature data */ + 2 /* Two bytes for humidity data */) > 0)
            {
                // Reserve 4 bytes at the end for temperature and humidity data
                for (int i = 0; i < StartStreamParameters.BufferSize; i++)
                {
                    // Values are interleaved, so frame i holds one value for each active channel
                    // in index order.
                    for (int j = 0; j < _activeAccelerometerChannelIndexes.Length; j++)
                    {
                        int index = _activeAccelerometerChannelIndexes[j];
                        var value = binaryReader.ReadInt16();
                        accelerometerSamples[index][i] = value;
                    }
                }
            }

            for (int bufferIndex = 0; bufferIndex < StartStreamParameters.BufferSize; bufferIndex++)
            {
                // Places each sample (BufferSize - bufferIndex) periods before the timestamp, in
                // ticks (1E7 per second). Example: at 1600 Hz the period is 6250 ticks. With
                // BufferSize 128 and a timestamp of 1000 ms, sample 0 lands at 920 ms and sample
                // 127 at 999.375 ms.
                var timeAccelerometer = relativeTimeStamp.Subtract(TimeSpan.FromTicks((long)System.Math.Round((1E7 / StartStreamParameters.SampleRate) * (StartStreamParameters.BufferSize - bufferIndex)))).Ticks;

                for (int channelIndexPosition = 0; channelIndexPosition < _activeAccelerometerChannelIndexes.Length; channelIndexPosition++)
                {
                    int channelIndex = _activeAccelerometerChannelIndexes[channelIndexPosition];
                    _accelerometerChannels[channelIndex].AddValue(timeAccelerometer, accelerometerSamples[channelIndex][bufferIndex]);
                }

            }

            // The raw values are kept for the raw record, and converted values go to the matching
            // temperature source.
            var rawTemperatureSamples = new ushort[temperatureDataSources.Length];

            for (int i = 0; i < temperatureDataSources.Length; i++)
            {
                rawTemperatureSamples[i] = binaryReader.ReadUInt16();
                temperatureDataSources[i].AddData(temperatureCalculationFunctions[i].Invoke(rawTemperatureSamples[i]), relativeTimeStamp.Ticks, true);
            }

            // The raw record is built only after the lazy raw source has been created. Without a
            // raw consumer, no BobbenRawData is allocated.
            if (_rawDataSource.IsValueCreated)
            {
                _rawDataSource.Value.AddData(new BobbenRawData(relativeTimeStamp, accelerometerSamples, rawTemperatureSamples), relativeTimeStamp.Ticks, true);
            }
        }

        /// <summary>
        /// Casts the typed command to its byte code for the base transport.
        /// </summary>
        protected void SendCommand(BobbenCommand command, params byte[] data)
        {
            base.SendCommand((byte)command, data);
        }

        protected Task<ValueResponse<T>> SendRequestAsync<T>(BobbenCommand command, params byte[] data)
        {
            return base.SendRequestAsync<T>((byte)command, data);
        }

        public Task<ValueResponse<int>> SetLedColorAsync(byte r, byte g, byte b)
        {
            byte[] data = { r, g, b };
            return SendRequestAsync<int>(BobbenCommand.SetLedColor, data);
        }

        public Task<ValueResponse<byte[]>> GetLedColorAsync()
        {
            return SendRequestAsync<byte[]>(BobbenCommand.GetLedColor, Array.Empty<byte>());
        }

        public Task<ValueResponse<int>> SetStartupLedColorAsync(byte r, byte g, byte b)
        {
            byte[] data = { r, g, b };
            return SendRequestAsync<int>(BobbenCommand.SetStartupLedColor, data);
        }

        public Task<ValueResponse<byte[]>> GetStartupLedColorAsync()
        {
            return SendRequestAsync<byte[]>(BobbenCommand.GetStartupLedColor, Array.Empty<byte>());
        }
        /// <summary>
        /// Converts centikelvin to °C; for example, 29815 gives (29815 - 27315) / 100 = 25.00.
        /// </summary>
        private double CalculateTemperature1(ushort rawValue)
        {
            return (rawValue - 27315) / 100d;
        }
        /// <summary>
        /// Reads the raw value as a fraction of full scale and solves a divider with 40200 for the
        /// thermistor resistance. It then applies the Beta equation with 30000 at 298.15 K and B =
        /// 3935. Example: a raw value of half scale gives v = 0.5 and rt = 40200, about 18.5 °C.
        /// </summary>
        private double CalculateTemperature2(ushort rawValue)
        {
            double v = rawValue / 65535d; // Voltage ccs
            double rt = (v * 40200) / (1 - v);

            return 1 / (Math.Log(rt / 30000) / 3935 + 1 / 298.15) - 273.15;
        }

        /// <summary>
        /// Needs a non-empty calibration list. Type 1 supplies three rotation angles, which default
        /// to zero when that set is missing. Type 0 is required, and nothing changes without it.
        /// Its first 12 values are rotated into 4 constants per axis. Entries 12–14 become the
        /// subtracted offsets, so a type 0 list must hold at least 15 values, or GetRange or the
        /// indexer throws.
        /// </summary>
        public override void UpdateCalibrationValues()
        {
            if (BaseSensorModule.Blob.Container.Calibration != null && BaseSensorModule.Blob.Container.Calibration.Count > 0)
            {
                var xyzTheta = BaseSensorModule.Blob.Container.Calibration.Where(cs => cs.CalibrationTypeId == 1).FirstOrDefault();
                double[] theta;
                if (xyzTheta == null)
                {
                    theta = new double[3];
                }
                else
                {
                    // Only the first three values are used as angles.
                    theta = xyzTheta.Calibration.ToArray();
                }
                var matrix = BaseSensorModule.Blob.Container.Calibration.Where(cs => cs.CalibrationTypeId == 0).FirstOrDefault()?.Calibration;
                if (matrix == null)
                {
                    return;
                }


                double[] kx_ky_kz_ox_oy_oz = CalibrationHelper.RotateMatrix(matrix.GetRange(0, 12).ToArray(), 3, theta[0], theta[1], theta[2]);

                // x-channel: kx ky kz ox
                var xNewConstants = kx_ky_kz_ox_oy_oz.SubArray(0, 4);
                // y-channel: kx ky kz oy
                var yNewConstants = kx_ky_kz_ox_oy_oz.SubArray(4, 4);
                // z-channel: kx ky kz oz
                var zNewConstants = kx_ky_kz_ox_oy_oz.SubArray(8, 4);

                xSource.TrySetConstants(xNewConstants);
                ySource.TrySetConstants(yNewConstants);
                zSource.TrySetConstants(zNewConstants);

                xOffset.Constant = matrix[12];
                yOffset.Constant = matrix[13];
                zOffset.Constant = matrix[14];
            }
        }

        /// <summary>
        /// Returns the same int[] that BobbenRawDataSourceSplit.Init casts from its first init
        /// parameter.
        /// </summary>
        protected override object? GetRawDataSplitSourceParameters()
        {
            return _activeAccelerometerChannelIndexes;
        }

        public Task<ValueResponse<string>> GetToolIdAsync()
        {
            return ToolIdentificationCommandHandler.GetToolIdAsync(BaseSensorModule);
        }

        public Task<ValueResponse<int>> SetToolIdAsync(string toolId)
        {
            return ToolIdentificationCommandHandler.SetToolIdAsync(BaseSensorModule, toolId);
        }

        public Task<ValueResponse<string>> GetToolNameAsync()
        {
            return ToolIdentificationCommandHandler.GetToolNameAsync(BaseSensorModule);
        }

        public Task<ValueResponse<int>> SetToolNameAsync(string name)
        {
            return ToolIdentificationCommandHandler.SetToolNameAsync(BaseSensorModule, name);
        }

        /// <summary>
        /// Creates a new one-item list on each access.
        /// </summary>
        IReadOnlyList<Accelerometer> INeedAccelerometerCalibration.Accelerometers => new List<Accelerometer>() { Accelerometer };

        bool INeedAccelerometerCalibration.IsOffsetCalibrationNeeded => false;

        IReadOnlyList<sbyte[]> INeedAccelerometerCalibration.References { get; }
    }

    /// <summary>
    /// Serialized as exactly three bytes, in this order: sample-rate index, buffer size, range.
    /// GetBytes and Create use the same order, so the bytes round-trip.
    /// </summary>
    public class BobbenStartStreamParameters : IStartStreamParameters
    {
        /// <summary>
        /// Indexed by AccelerometerSampleRateIndex; the default of 11 selects 1600. An index above
        /// 15 makes SampleRate throw.
        /// </summary>
        public static readonly double[] AccelerometerSampleRates = { 0.781, 1.563, 3.125, 6.25, 12.5, 25, 50, 100, 200, 400, 800, 1600, 3200, 6400, 12800, 25600 };
        public double SampleRate => AccelerometerSampleRates[AccelerometerSampleRateIndex];

        /// <summary>
        /// Written as a single byte, so only 0–255 survives GetBytes and Create.
        /// </summary>
        public int BufferSize { get; set; } = 128;

        public int AccelerometerSampleRateIndex { get; set; } = 11;
        public BobbenAccelerometerRange AccelerometerRange { get; set; } = BobbenAccelerometerRange.G16;

        public byte[] GetBytes()
        {
            using (MemoryStream mem = new MemoryStream())
            {
                using (var bw = new BinaryWriter(mem))
                {
                    bw.Write((byte)AccelerometerSampleRateIndex);
                    bw.Write((byte)BufferSize);
                    bw.Write((byte)AccelerometerRange);

                    return mem.ToArray();
                }
            }
        }

        /// <summary>
        /// Needs at least three bytes, or ReadByte throws EndOfStreamException. Any extra bytes are
        /// ignored.
        /// </summary>
        public static BobbenStartStreamParameters Create(params byte[] inputBytes)
        {
            var startStreamParameters = new BobbenStartStreamParameters();

            using (MemoryStream mem = new MemoryStream(inputBytes))
            {
                using (var br = new BinaryReader(mem))
                {
                    startStreamParameters.AccelerometerSampleRateIndex = br.ReadByte();
                    startStreamParameters.BufferSize = br.ReadByte();
                    startStreamParameters.AccelerometerRange = (BobbenAccelerometerRange)br.ReadByte();

                    return startStreamParameters;
                }
            }
        }
    }
}
