/*
 * Adapts a base sensor module to a device with two strain-gauge channels and a board temperature
 * and humidity sensor, exposing them through the strain, temperature, humidity, buffer-sampling,
 * firmware-update and tool-identification interfaces. Request methods send a command byte through
 * the base module, and replies come back through HandleSpecificCommandResponse, which decodes the
 * payload by command and passes the value to BaseSensorModule.HandleResponse. Streaming packets go
 * through HandleStreaming, which splits them into per-channel samples with back-dated timestamps
 * plus one temperature and humidity reading. StartStreamParameters is the shared state that tells
 * the decoder how many samples and how many bytes per sample each packet holds, so it must match
 * what the device is streaming. Polling paths fill the same temperature and humidity sources that
 * streaming feeds.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Bender;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Mitedor.Common.Processing;
using Mitedor.BrameNia.Electronics.CommandHandlers;
using Mitedor.BrameNia.Electronics.Firmware;
using Mitedor.BrameNia.Electronics.Sensors;
using Mitedor.BrameNia.Electronics.Sensors.Ad7730;
using Mitedor.BrameNia.Protocols.Mivelin;

public class BenderSensor : SensorModuleType<BenderRawData, BenderStartStreamParameters>, IFirmwareUpdateIap, IFirmwareUpdateIsp,
    IStrainSource, ISensorSource, IBufferSampling, ITemperatureSource, IRelativeHumiditySource, IExpectedDevices, IToolIdentification
{

    /// <summary>
    /// Holds the single PCB-surface source added in the constructor; ITemperatureSource exposes
    /// this same list.
    /// </summary>
    private readonly List<TemperatureSensorSource> temperatureSensorSources = [];
    /// <summary>
    /// Fed by streaming packets, stamped with the packet time, and by IRelativeHumiditySource.Poll,
    /// which adds values without a timestamp.
    /// </summary>
    private readonly DataSource<double> relativeHumidityDataSource = new();
    /// <summary>
    /// Fed by streaming packets, stamped with the packet time, and by PollTemperature, which adds
    /// values without a timestamp.
    /// </summary>
    private readonly DataSource<double> temperatureDataSource = new();

    /// <summary>
    /// Static, so every instance shares one read-only map from device keys to names; the
    /// CompatibleDevices override returns this same object.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            ["173122"] = "OldBender",
            ["176101"] = "BenderConnector",
            ["176593"] = "Bender",
        });

    public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

    /// <inheritdoc />
    public override BenderStartStreamParameters StartStreamParameters { get; set; } = new();

    /// <summary>
    /// Explicit implementation, so the 512-byte packet size is only visible through
    /// IFirmwareUpdateIap.
    /// </summary>
    int IFirmwareUpdateIap.PacketSize => 512;
    public byte IspProtocol { get; } = 2;

    public StrainGaugeAd7730 StrainGauge { get; set; }

    /// <summary>
    /// Builds a new list on every access and keeps only channels that implement
    /// ISingleDataSource&lt;double&gt;, so adding to or removing from the returned list does not
    /// change StrainGauge.
    /// </summary>
    IList<ISingleDataSource<double>> IStrainSource.Channels => StrainGauge.Channels.OfType<ISingleDataSource<double>>().ToList();

    IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;

    IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources() => temperatureSensorSources;

    ISingleDataSource<double> IRelativeHumiditySource.RelativeHumidity => relativeHumidityDataSource;

    bool IRelativeHumiditySource.IsPollable => true;

    /// <summary>
    /// Both strain and buffer-sampling rates read StartStreamParameters live, so replacing or
    /// editing the parameters changes what both interfaces report.
    /// </summary>
    double IStrainSource.SampleRate => StartStreamParameters.SampleRate;
    int IStrainSource.BufferSize => StartStreamParameters.BufferSize;

    double IBufferSampling.SampleRate => StartStreamParameters.SampleRate;
    int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;

    public BenderSensor(ISensorModule baseSensorModule) : base(baseSensorModule)
    {
        // The combined streaming path writes into Channels[0] and Channels[1], so this gauge must
        // provide at least two channels.
        StrainGauge = new StrainGaugeAd7730(2);
        Sensors.Add(StrainGauge);

        // PollTemperature is handed over as the poll callback, so polling this source sends a
        // device request and adds the result asynchronously.
        temperatureSensorSources.Add(new TemperatureSensorSource(
            temperatureDataSource,
            TemperatureSensorPosition.PcbSurface,
            true,
            PollTemperature));

        SetUpForStreaming();
    }

    /// <inheritdoc />
    public override void HandleSpecificCommandResponse(Packet packet, byte command,
        BinaryReader binaryReader)
    {
        // Every decoded reply below is handed over with this same zero offset.
        const int dataOffset = 0;

        switch ((BenderCommand)command)
        {
            // Payload layout is temperature, then humidity, then a two-byte status, each a
            // little-endian UInt16; the ushort[] value matches the type
            // GetTemperatureAndRelativeHumidityRawAsync requests.
            case BenderCommand.GetTemperatureAndRelativeHumidity:
                var temperatureRawValue = binaryReader.ReadUInt16();
                var humidityRawValue = binaryReader.ReadUInt16();
                var status = binaryReader.ReadUInt16();

                var rawValue = new[] { temperatureRawValue, humidityRawValue };
                BaseSensorModule.HandleResponse(packet, status, rawValue, dataOffset);
                break;

            // Register replies put the value bytes first and the two-byte status after them; the
            // value type built here must match the T used by the matching Get...Async method.
            case BenderCommand.GetStatusRegister:
                var statusRegisterValue = StatusRegister.Create(binaryReader.ReadBytes(1));
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, statusRegisterValue, dataOffset);
                break;

            case BenderCommand.GetModeRegister:
                // The mode register is read as two bytes, unlike the one-byte status and DAC
                // registers and the three-byte filter register.
                var modeRegisterValue = ModeRegister.Create(binaryReader.ReadBytes(2));
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, modeRegisterValue, dataOffset);
                break;

            case BenderCommand.GetFilterRegister:
                var filterRegisterValue = FilterRegister.Create(binaryReader.ReadBytes(3));
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, filterRegisterValue, dataOffset);
                break;

            case BenderCommand.GetDacRegister:
                var dacRegisterValue = DacRegister.Create([binaryReader.ReadByte()]);
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, dacRegisterValue, dataOffset);
                break;

            // Offset and gain are not parsed; the three raw bytes are returned, matching the
            // byte[] requested by their getters.
            case BenderCommand.GetOffsetRegister:
                var offsetRegisterValue = binaryReader.ReadBytes(3);
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, offsetRegisterValue, dataOffset);
                break;

            case BenderCommand.GetGainRegister:
                var gainRegisterValue = binaryReader.ReadBytes(3);
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, gainRegisterValue, dataOffset);
                break;

            // One byte, matching ValueResponse<byte> in GetBufferSizeAsync.
            case BenderCommand.GetBufferSize:
                var bufferSizeValue = binaryReader.ReadByte();
                status = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, status, bufferSizeValue, dataOffset);
                break;

            // Writes carry no value back, so only the confirmation is processed; SetXxxAsync
            // callers receive it as ValueResponse<int>.
            case BenderCommand.SetModeRegister:
            case BenderCommand.SetFilterRegister:
            case BenderCommand.SetOffsetRegister:
            case BenderCommand.SetGainRegister:
            case BenderCommand.SetDacRegister:
            case BenderCommand.SetBufferSize:
                BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                break;

            // Identification and expected-device replies use shared handlers so their layout stays
            // the same across device types.
            case BenderCommand.GetSerialNumber:
            case BenderCommand.SetSerialNumber:
            case BenderCommand.GetName:
            case BenderCommand.SetName:
                ToolIdentificationCommandHandler.HandleToolIdentificationResponse(packet, command,
                    binaryReader, BaseSensorModule);
                break;

            case BenderCommand.GetExpectedDevices:
            case BenderCommand.SetExpectedDevices:
                ExpectedDevicesCommandHandler.HandleExpectedDevicesResponse(packet, command, binaryReader,
                    BaseSensorModule);
                break;

            // Listed so it does not fall through to HandleUnknownCommand; its payload is left
            // unread.
            case BenderCommand.GetAdcResult:
                break;

            default:
                HandleUnknownCommand(packet, command, binaryReader);
                break;
        }
    }

    /// <summary>
    /// Each streaming packet starts with a UInt32 millisecond timestamp, which becomes the time of
    /// the packet's temperature and humidity readings and the reference for back-dating the strain
    /// samples.
    /// </summary>
    public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
    {
        var timeStamp = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());

        // Any mode other than the two handled cases consumes only the timestamp and adds no data.
        switch (StartStreamParameters.StreamingMode)
        {
            // Combined layout: all channel 0 samples, then all channel 1 samples, then temperature
            // and humidity as UInt16 values.
            case BenderStreamingMode.Combined:

                var rawData = new uint[][]
                {
                    new uint[StartStreamParameters.SamplesChannel[0]],
                    new uint[StartStreamParameters.SamplesChannel[1]]
                };
                for (var i = 0; i < rawData.Length; i++)
                {
                    // The WL flag of each channel's mode register selects the sample width: three
                    // bytes assembled little-endian when set, for example 0x01 0x02 0x03 giving
                    // 0x030201 = 197121, or a UInt16 when clear.
                    if (StartStreamParameters.StrainGaugeModeRegister[i].WL)
                    {
                        for (var j = 0; j < rawData[i].Length; j++)
                        {
                            rawData[i][j] = (uint)(binaryReader.ReadByte() |
                                                   (binaryReader.ReadByte() << 8) |
                                                   (binaryReader.ReadByte() << 16));
                        }
                    }
                    else
                    {
                        for (var j = 0; j < rawData[i].Length; j++)
                        {
                            rawData[i][j] = binaryReader.ReadUInt16();
                        }
                    }
                }

                // Sample i of n is stamped (n - i) sample periods before the packet time; at 1000
                // Hz with four samples and a 100 ms packet time, that gives 96, 97, 98 and 99 ms,
                // so the last sample is one period before the packet time.
                for (var j = 0; j < rawData.Length; j++)
                {
                    for (var i = 0; i < rawData[j].Length; i++)
                    {
                        var timeStampSample = timeStamp.Subtract(
                            TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond /
                                                                StartStreamParameters.SampleRate *
                                                                (rawData[j].Length - i)))).Ticks;
                        StrainGauge.Channels[j].AddValue(timeStampSample, rawData[j][i]);
                    }
                }

                // Environmental values follow the strain samples and are stamped with the packet
                // time itself, not back-dated.
                var temperatureRaw = binaryReader.ReadUInt16();
                temperatureDataSource.AddData(CalculateTemperature(temperatureRaw), timeStamp.Ticks);

                var relativeHumidityRaw = binaryReader.ReadUInt16();
                relativeHumidityDataSource.AddData(CalculateRelativeHumidity(relativeHumidityRaw),
                    timeStamp.Ticks);

                // Raw packets are recorded only once something has created the lazy raw source, so
                // nothing is allocated when no raw consumer exists.
                if (_rawDataSource.IsValueCreated)
                {
                    _rawDataSource.Value.AddData(
                        new BenderRawData(timeStamp, rawData, temperatureRaw, relativeHumidityRaw),
                        timeStamp.Ticks);
                }

                break;

            // Separate-packet layout carries one channel per packet: a channel byte, that
            // channel's samples, then temperature and humidity.
            case BenderStreamingMode.SeparatePackets:
                // The channel byte indexes SamplesChannel, StrainGaugeModeRegister and
                // StrainGauge.Channels, so it must be valid for all three.
                var channel = binaryReader.ReadByte();
                var rawDataSamples = new uint[StartStreamParameters.SamplesChannel[channel]];
                if (StartStreamParameters.StrainGaugeModeRegister[channel].WL)
                {
                    for (var i = 0; i < rawDataSamples.Length; i++)
                    {
                        rawDataSamples[i] = (uint)(binaryReader.ReadByte() |
                                                   (binaryReader.ReadByte() << 8) |
                                                   (binaryReader.ReadByte() << 16));
                    }
                }
                else
                {
                    for (var i = 0; i < rawDataSamples.Length; i++)
                    {
                        rawDataSamples[i] = binaryReader.ReadUInt16();
                    }
                }

                for (var i = 0; i < rawDataSamples.Length; i++)
                {
                    // Uses the same back-dating as the combined mode, with n being this channel's
                    // sample count.
                    var timeStampSample = timeStamp.Subtract(
                        TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond /
                                                            StartStreamParameters.SampleRate *
                                                            (rawDataSamples.Length - i)))).Ticks;
                    StrainGauge.Channels[channel].AddValue(timeStampSample, rawDataSamples[i]);
                }

                var ambientTemperatureValue = binaryReader.ReadUInt16();
                temperatureDataSource.AddData(CalculateTemperature(ambientTemperatureValue), timeStamp.Ticks);
                var humidityValue = binaryReader.ReadUInt16();
                relativeHumidityDataSource.AddData(CalculateRelativeHumidity(humidityValue), timeStamp.Ticks);

                if (_rawDataSource.IsValueCreated)
                {
                    _rawDataSource.Value.AddData(
                        new BenderRawData(timeStamp, channel, rawDataSamples, ambientTemperatureValue, humidityValue),
                        timeStamp.Ticks);
                }

                break;
        }
    }

    public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
    {
        // This device has no notifications
    }

    /// <summary>
    /// Casts the command enum to its byte so the base module sends it unchanged.
    /// </summary>
    protected void SendCommand(BenderCommand command, params byte[] data)
    {
        base.SendCommand((byte)command, data);
    }

    protected Task<ValueResponse<T>> SendRequestAsync<T>(BenderCommand command, params byte[] data)
    {
        return base.SendRequestAsync<T>((byte)command, data);
    }

    public Task<ValueResponse<ushort[]>> GetTemperatureAndRelativeHumidityRawAsync()
    {
        return SendRequestAsync<ushort[]>(BenderCommand.GetTemperatureAndRelativeHumidity);
    }

    /// <summary>
    /// Converts the two raw readings to degrees Celsius and a relative-humidity fraction; the
    /// response status is copied, and Value is only set when the request succeeded.
    /// </summary>
    public async Task<ValueResponse<double[]>> GetTemperatureAndRelativeHumidityAsync()
    {
        var response = await GetTemperatureAndRelativeHumidityRawAsync();
        var kelvinResponse = new ValueResponse<double[]>(response);
        if (response.IsSuccessful)
        {
            kelvinResponse.Value = new[]
                                       { CalculateTemperature(response.Value[0]),
                                         CalculateRelativeHumidity(response.Value[1]) };
        }

        return kelvinResponse;
    }

    /// <summary>
    /// Calculate temperature from raw value.
    /// Formula: T = 175 * raw value / 65535 - 45 [°C]
    /// </summary>
    /// <param name="rawValue"></param>
    /// <returns></returns>
    private static double CalculateTemperature(ushort rawValue)
    {
        // Raw 0 gives -45 °C, 65535 gives 130 °C, and 32768 gives about 42.50 °C.
        return -45 + (175.0 * rawValue / 65535);
    }

    /// <summary>
    /// Calculate relative humidity from raw value
    /// Formula: rH = raw value / 65535
    /// </summary>
    /// <param name="rawValue"></param>
    /// <returns></returns>
    private static double CalculateRelativeHumidity(ushort rawValue)
    {
        // Returns a fraction from 0 to 1, not a percentage; raw 32768 gives about 0.5.
        return rawValue / 65535.0;
    }

    /// <summary>
    /// Runs on the thread pool so the caller does not wait for the device; the humidity half of the
    /// reply is discarded here, and a failed request adds nothing.
    /// </summary>
    private void PollTemperature()
    {
        Task.Run(async () =>
        {
            var response = await GetTemperatureAndRelativeHumidityAsync();
            if (response.IsSuccessful)
            {
                temperatureDataSource.AddData(response.Value[0]);
            }
        });
    }

    public Task<ValueResponse<byte>> GetBufferSizeAsync()
    {
        return SendRequestAsync<byte>(BenderCommand.GetBufferSize);
    }

    public Task<ValueResponse<DacRegister>> GetDacRegisterAsync()
    {
        return SendRequestAsync<DacRegister>(BenderCommand.GetDacRegister);
    }

    public Task<ValueResponse<FilterRegister>> GetFilterRegisterAsync()
    {
        return SendRequestAsync<FilterRegister>(BenderCommand.GetFilterRegister);
    }

    public Task<ValueResponse<byte[]>> GetGainRegisterAsync()
    {
        return SendRequestAsync<byte[]>(BenderCommand.GetGainRegister);
    }

    public Task<ValueResponse<byte[]>> GetOffsetRegisterAsync()
    {
        return SendRequestAsync<byte[]>(BenderCommand.GetOffsetRegister);
    }

    public Task<ValueResponse<ModeRegister>> GetModeRegisterAsync()
    {
        return SendRequestAsync<ModeRegister>(BenderCommand.GetModeRegister);
    }

    public Task<ValueResponse<StatusRegister>> GetStatusRegisterAsync()
    {
        return SendRequestAsync<StatusRegister>(BenderCommand.GetStatusRegister);
    }

    /// <summary>
    /// Set methods return ValueResponse&lt;int&gt; carrying only the confirmation decoded in the
    /// Set cases above.
    /// </summary>
    public Task<ValueResponse<int>> SetBufferSizeAsync(byte bufferSize)
    {
        return SendRequestAsync<int>(BenderCommand.SetBufferSize, bufferSize);
    }

    /// <summary>
    /// Register objects are serialized with GetBytes, the reverse of the Create calls used when
    /// decoding replies.
    /// </summary>
    public Task<ValueResponse<int>> SetDacRegisterAsync(DacRegister dacRegister)
    {
        return SendRequestAsync<int>(BenderCommand.SetDacRegister, dacRegister.GetBytes());
    }

    public Task<ValueResponse<int>> SetFilterRegisterAsync(FilterRegister filterRegister)
    {
        return SendRequestAsync<int>(BenderCommand.SetFilterRegister, filterRegister.GetBytes());
    }

    /// <summary>
    /// The gain bytes are sent as given; replies read this register back as three bytes.
    /// </summary>
    public Task<ValueResponse<int>> SetGainRegisterAsync(byte[] gainRegister)
    {
        return SendRequestAsync<int>(BenderCommand.SetGainRegister, gainRegister);
    }

    /// <summary>
    /// The offset bytes are sent as given; replies read this register back as three bytes.
    /// </summary>
    public Task<ValueResponse<int>> SetOffsetRegisterAsync(byte[] offsetRegister)
    {
        return SendRequestAsync<int>(BenderCommand.SetOffsetRegister, offsetRegister);
    }

    public Task<ValueResponse<int>> SetModeRegisterAsync(ModeRegister modeRegister)
    {
        return SendRequestAsync<int>(BenderCommand.SetModeRegister, modeRegister.GetBytes());
    }

    /// <summary>
    /// Mirrors PollTemperature but keeps only the humidity value, again without a timestamp and
    /// ignoring failures.
    /// </summary>
    void IRelativeHumiditySource.Poll()
    {
        Task.Run(async () =>
        {
            var response = await GetTemperatureAndRelativeHumidityAsync();
            if (response.IsSuccessful)
            {
                relativeHumidityDataSource.AddData(response.Value[1]);
            }
        });
    }

    /// <summary>
    /// Expected-device and tool-identification calls go straight to the shared handlers, which send
    /// through BaseSensorModule.
    /// </summary>
    public Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync()
    {
        return ExpectedDevicesCommandHandler.GetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule);
    }

    public Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(byte expectedNumberOfConnectedDevices)
    {
        return ExpectedDevicesCommandHandler.SetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule,
            expectedNumberOfConnectedDevices);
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
}
