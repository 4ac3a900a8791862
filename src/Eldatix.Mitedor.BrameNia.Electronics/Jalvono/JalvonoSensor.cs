/*
 * Adapts a Jalvono module to the generic sensor interfaces. HandleStreaming decodes stream packets
 * into the strain, accelerometer and temperature sources built in the constructor.
 * HandleSpecificCommandResponse turns module-specific responses into completed requests on the
 * base sensor module through Respond. File commands carry the blob, the start stream parameters
 * and firmware images: SaveDataAsFile sends a start, the data in parts and an end, while
 * GetFileAsync repeats receive requests whose responses the handler appends to receivingFile. The
 * start stream parameters set buffer sizes, sample rates and the acceleration scale, so they must
 * match the module before stream packets are decoded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using ProtoBuf;
using JalvonoDefaultBlobs = Eldatix.Mitedor.Common.Blob.Jalvono.DefaultBlobs;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

/// <summary>
/// The Jalvono sensor module: four strain channels (AD7124), an accelerometer (ADXL357), an environment sensor and a
/// fuel gauge on one board. Its blob and start stream parameters are files on the module, moved with the file commands.
/// </summary>
/// <remarks>
/// A response carries its values, the status (JalvonoStatusCode, ushort) and the request id. A stream packet carries the
/// time (ms, uint), the JalvonoSensorId and the samples of that sensor, channel after channel.
/// </remarks>
public class JalvonoSensor : SensorModuleType<JalvonoRawData, JalvonoStartStreamParameters>,
    IStrainSource, IAccelerometerSource, ITemperatureSource, IPowerSupplySource
{
    /// <summary>
    /// Name of the file on the module that holds the blob; SensorModule.SaveBlobAsync writes the
    /// same name as the literal "blob".
    /// </summary>
    public const string BlobFileName = "blob";
    /// <summary>
    /// The protobuf-serialized JalvonoStartStreamParameters are kept on the module under this name;
    /// SaveStartStreamParametersAsync writes them and ReadAndSetStartStreamParametersAsync reads
    /// them back.
    /// </summary>
    private const string StartStreamParametersFileName = "startstreamparameters";
    /// <summary>
    /// Largest number of file bytes in one FileTransferData request: a 2500-byte file goes out as
    /// parts of 1024, 1024 and 452 bytes at offsets 0, 1024 and 2048.
    /// </summary>
    private const int FileChunkSize = 1024;

    /// <summary>
    /// Four strain channels filled from Ad7124 stream packets with the raw 24-bit values converted
    /// to double.
    /// </summary>
    private readonly MultiChannelSensor strainGauge = new(new Guid(SensorDataTypeIds.StrainRawGuid), 4);
    /// <summary>
    /// Three-axis accelerometer whose channels receive the raw 16-bit counts; the scaled values
    /// come from accelerationSources.
    /// </summary>
    private readonly Accelerometer accelerometer = new(3);
    /// <summary>
    /// One scaled source per accelerometer channel, in channel order, so indexes 0, 1 and 2 back X,
    /// Y and Z.
    /// </summary>
    private readonly ISingleDataSource<double>[] accelerationSources;
    /// <summary>
    /// Receives temperatures in °C from Environment packets; the humidity reading only goes into
    /// the raw data record.
    /// </summary>
    private readonly DataSource<double> temperatureDataSource = new();
    private readonly List<TemperatureSensorSource> temperatureSensorSources = [];
    /// <summary>
    /// Written for every stream packet before it is decoded, including packets whose sensor id is
    /// not handled.
    /// </summary>
    private readonly ConcurrentDictionary<JalvonoSensorId, DateTime> lastReceivedStreamingData = new();
    /// <summary>
    /// File being read by GetFileAsync. The FileTransferReceive response handler appends to it, so
    /// it must be set before the first receive request is sent, and there is one such slot for one
    /// file read at a time.
    /// </summary>
    private SensorFile receivingFile;
    /// <summary>
    /// CRC reported by the module with each received part; GetFileAsync compares it with the CRC of
    /// the collected bytes.
    /// </summary>
    private ushort receivingFileCrc;

    // No device type id of the Jalvono is given elsewhere: this one is chosen so that it collides with no other family's.
    public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { { "185000", "Jalvono" } });

    /// <summary>
    /// SensorModule.InitializeSensorModuleAsync looks the module's device type up in this map to
    /// name the node.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

    /// <summary>
    /// Holds defaults until ReadAndSetStartStreamParametersAsync or SaveStartStreamParametersAsync
    /// replaces it. Every decode reads it again, so a change applies from the next packet on.
    /// </summary>
    public override JalvonoStartStreamParameters StartStreamParameters { get; set; } = new();

    /// <summary>
    /// Adds both multi-channel sensors to the base type's Sensors list and builds the scaled
    /// acceleration sources and the single temperature source at the top position. The scaling
    /// lambda reads AccelerometerParameters for each sample, so a new g range rescales later
    /// samples: with GRange 10, a raw 3200 becomes 3200 * 10 / 32000 = 1.0.
    /// </summary>
    public JalvonoSensor(ISensorModule baseSensorModule) : base(baseSensorModule)
    {
        Sensors.Add(strainGauge);
        Sensors.Add(accelerometer);
        // ADXL357, 16 bit (the 20-bit sample shifted by 4): 3200 LSB/g at +-10 g, 1600 at +-20 g, 800 at +-40 g.
        accelerationSources = accelerometer.Channels
            .Select(channel => (ISingleDataSource<double>)new SingleProcessingUnit<double, double>(channel, raw => raw * AccelerometerParameters.GRange / 32000.0))
            .ToArray();
        temperatureSensorSources.Add(new TemperatureSensorSource(temperatureDataSource, TemperatureSensorPosition.Top));
    }

    /// <summary>
    /// When each kind of stream packet was last received (UTC).
    /// </summary>
    public IReadOnlyDictionary<JalvonoSensorId, DateTime> LastReceivedStreamingData => lastReceivedStreamingData;

    /// <summary>
    /// Holds exactly the one entry added in the constructor.
    /// </summary>
    public IReadOnlyCollection<TemperatureSensorSource> Sources => temperatureSensorSources;

    /// <summary>
    /// Falls back to the default accelerometer settings while the start stream parameters carry
    /// none.
    /// </summary>
    private AccelerometerStartupParameters AccelerometerParameters => StartStreamParameters.AccelerometerParameters ?? AccelerometerStartupParameters.Default;

    /// <summary>
    /// Falls back to the default AD7124 settings while the start stream parameters carry none.
    /// </summary>
    private Ad7124StartupParameters StrainGaugeParameters => StartStreamParameters.StrainGaugeParameters ?? Ad7124StartupParameters.Default;

    /// <summary>
    /// Builds a new list on each call from the strain channels that are double sources.
    /// </summary>
    IList<ISingleDataSource<double>> IStrainSource.Channels => strainGauge.Channels.OfType<ISingleDataSource<double>>().ToList();
    double IStrainSource.SampleRate => StrainGaugeParameters.SampleRate;
    /// <summary>
    /// A missing buffer size reads as 0. HandleStreaming uses the same fallback and then reads no
    /// samples.
    /// </summary>
    int IStrainSource.BufferSize => StrainGaugeParameters.BufferSize ?? 0;

    ISingleDataSource<double> IAccelerometerSource.X => accelerationSources[0];
    ISingleDataSource<double> IAccelerometerSource.Y => accelerationSources[1];
    ISingleDataSource<double> IAccelerometerSource.Z => accelerationSources[2];
    /// <summary>
    /// One accelerometer with three channels.
    /// </summary>
    int[] IAccelerometerSource.NumberOfAccelerometerSensorChannels { get; } = [3];
    double IAccelerometerSource.SampleRate => AccelerometerParameters.SampleRate;
    int IAccelerometerSource.BufferSize => AccelerometerParameters.BufferSize ?? 0;
    /// <summary>
    /// IBufferSampling reports the accelerometer's rate and buffer size.
    /// SensorModule.GetAvaliableRecordingValues uses these unless a recording value attribute names
    /// another interface.
    /// </summary>
    double IBufferSampling.SampleRate => AccelerometerParameters.SampleRate;
    int IBufferSampling.BufferSize => AccelerometerParameters.BufferSize ?? 0;

    ISingleDataSource<double> IAccelerometerSource.GetXFromSensorIndex(int index) => AccelerationSource(index, 0);
    ISingleDataSource<double> IAccelerometerSource.GetYFromSensorIndex(int index) => AccelerationSource(index, 1);
    ISingleDataSource<double> IAccelerometerSource.GetZFromSensorIndex(int index) => AccelerationSource(index, 2);

    /// <summary>
    /// Only sensor index 0 exists. Axis 0, 1 and 2 select X, Y and Z.
    /// </summary>
    private ISingleDataSource<double> AccelerationSource(int sensorIndex, int axis)
    {
        if (sensorIndex != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sensorIndex), "The number must be in the range of available sensor indexes: 0-0");
        }

        return accelerationSources[axis];
    }

    IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources() => temperatureSensorSources;

    /// <summary>
    /// The power values are not polled; Poll throws NotSupportedException.
    /// </summary>
    bool IPowerSupplySource.IsPollable => false;

    void IPowerSupplySource.Poll() => throw new NotSupportedException();

    /// <summary>
    /// Reads what follows the data type byte: a uint32 time in milliseconds, a sensor id byte, then
    /// that sensor's samples stored channel after channel. Sample counts come from the current
    /// start stream parameters, so a different count on the module puts the reader out of step.
    /// </summary>
    public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
    {
        var relativeTime = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());
        var sensorId = (JalvonoSensorId)binaryReader.ReadByte();
        lastReceivedStreamingData[sensorId] = DateTime.UtcNow;

        uint[][] strainGaugeSamples = null;
        int[][] accelerometerSamples = null;
        int? temperatureSample = null;
        int? relativeHumiditySample = null;

        switch (sensorId)
        {
            case JalvonoSensorId.AccelerometerRaw16Bit:
                // Accelerometer: each channel holds BufferSize signed 16-bit samples, widened to
                // int for the raw record.
                accelerometerSamples = ReadChannels(binaryReader, accelerometer.Channels.Count, AccelerometerParameters.BufferSize ?? 0, reader => (int)reader.ReadInt16());
                AddSamples(accelerometer.Channels, accelerometerSamples, relativeTime, AccelerometerParameters.SampleRate);
                break;
            case JalvonoSensorId.Ad7124:
                // Strain: three bytes per sample, least significant first, give an unsigned 24-bit
                // value. The bytes 01 02 03 become 0x030201 = 197121.
                strainGaugeSamples = ReadChannels(binaryReader, strainGauge.Channels.Count, StrainGaugeParameters.BufferSize ?? 0,
                    reader => (uint)(reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadByte() << 16));
                AddSamples(strainGauge.Channels, strainGaugeSamples, relativeTime, StrainGaugeParameters.SampleRate);
                break;
            case JalvonoSensorId.Environment:
                // Environment: one 16-bit temperature and one 16-bit humidity reading. Only the
                // temperature is converted; a raw 32768 gives about 42.5 °C.
                temperatureSample = binaryReader.ReadUInt16();
                relativeHumiditySample = binaryReader.ReadUInt16();
                // Temperature = 175 * raw value / 65535 - 45 [°C], as the other modules' environment sensor
                temperatureDataSource.AddData(-45 + 175.0 * temperatureSample.Value / 65535, relativeTime.Ticks);
                break;
            // Unknown ids return before any raw data is recorded; their receive time has already
            // been stored.
            default:
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Jalvono ({0}): stream packet of sensor {1} not decoded", BaseSensorModule.NetworkAddress, sensorId);
                }

                return;
        }

        // A JalvonoRawData record is only built once the raw data source has been created. The
        // arrays of sensors that are not in this packet stay null.
        if (_rawDataSource.IsValueCreated)
        {
            _rawDataSource.Value.AddData(new JalvonoRawData(relativeTime, (byte)sensorId, strainGaugeSamples, accelerometerSamples, temperatureSample, relativeHumiditySample, null), relativeTime.Ticks, true);
        }
    }

    /// <summary>
    /// Reads channel after channel: all bufferSize samples of channel 0, then those of channel 1,
    /// and so on, in packet order. A buffer size of 0 reads nothing and yields empty arrays.
    /// </summary>
    private static T[][] ReadChannels<T>(BinaryReader binaryReader, int channelCount, int bufferSize, Func<BinaryReader, T> readSample)
    {
        var samples = new T[channelCount][];
        for (var channel = 0; channel < channelCount; channel++)
        {
            samples[channel] = new T[bufferSize];
            for (var i = 0; i < bufferSize; i++)
            {
                samples[channel][i] = readSample(binaryReader);
            }
        }

        return samples;
    }

    /// <summary>
    /// Stamps sample i of n with the packet time minus (n - i) sample periods, so the last sample
    /// lies one period before the packet time. At 1000 Hz, with n = 10 and a packet time of 5000
    /// ms, the samples fall at 4990 to 4999 ms. At each time step all channels are written before
    /// the next step.
    /// </summary>
    private static void AddSamples<T>(List<SensorChannel> channels, T[][] samples, TimeSpan relativeTime, double sampleRate) where T : IConvertible
    {
        for (var i = 0; i < samples[0].Length; i++)
        {
            var time = relativeTime.Subtract(TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond / sampleRate * (samples[0].Length - i)))).Ticks;
            for (var channel = 0; channel < channels.Count; channel++)
            {
                channels[channel].AddValue(time, samples[channel][i].ToDouble(null));
            }
        }
    }

    /// <summary>
    /// Each response ends with a ushort status and a ushort request id, which is why valueLength
    /// leaves the last 4 bytes out.
    /// </summary>
    public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
    {
        var valueLength = (int)(binaryReader.BaseStream.Length - binaryReader.BaseStream.Position - 4);
        switch ((JalvonoCommand)command)
        {
            case JalvonoCommand.GetFirmwareInfo:
                // Firmware information arrives as UTF-8 JSON that fills the value bytes.
                var json = Encoding.UTF8.GetString(binaryReader.ReadBytes(valueLength));
                Respond(packet, binaryReader, JsonSerializer.Deserialize<SensorFirmwareInformation>(json, FirmwareInformationJsonOptions));
                break;
            case JalvonoCommand.FileTransferReceive:
                // The file's size and CRC, then the next part of it
                receivingFile.FileSize = (int)binaryReader.ReadUInt32();
                receivingFileCrc = binaryReader.ReadUInt16();
                // The part is what is left after the 4-byte size and the 2-byte CRC. Its length
                // becomes the response value, and GetFileAsync stops asking once it is 0.
                var part = binaryReader.ReadBytes(valueLength - 6);
                receivingFile.FileContent.AddRange(part);
                receivingFile.ReportProgress();
                Respond(packet, binaryReader, part.Length);
                break;
            // These commands carry no value; Respond passes the status as the value.
            case JalvonoCommand.BleStreaming:
            case JalvonoCommand.FileTransferStart:
            case JalvonoCommand.FileTransferData:
            case JalvonoCommand.FileTransferEnd:
            case JalvonoCommand.FileRemove:
            case JalvonoCommand.FileUpdateApplicationFirmwareStart:
            case JalvonoCommand.FileUpdateBootloaderFirmwareStart:
            case JalvonoCommand.RestoreCalibrationData:
                Respond<int?>(packet, binaryReader, null);
                break;
            default:
                HandleUnknownCommand(packet, command, binaryReader);
                break;
        }
    }

    /// <summary>
    /// Reads the status and request id that end a response and hands the value on (the status where there is none).
    /// </summary>
    private void Respond<T>(Packet packet, BinaryReader binaryReader, T value)
    {
        // The status is the error in both branches, so any non-zero status makes the request
        // unsuccessful. Without a value, the status also becomes the value that
        // SendRequestAsync<int> callers receive.
        var status = binaryReader.ReadUInt16();
        var requestId = binaryReader.ReadUInt16();
        if (value is null)
        {
            BaseSensorModule.HandleResponse(packet, requestId, (int)status, status);
        }
        else
        {
            BaseSensorModule.HandleResponse(packet, requestId, value, status);
        }
    }

    /// <summary>
    /// Jalvono notifications are ignored.
    /// </summary>
    public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
    {
    }

    /// <summary>
    /// Property names match without regard to case; versions are parsed through
    /// SemanticVersionJsonConverter.
    /// </summary>
    private static readonly JsonSerializerOptions FirmwareInformationJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new SemanticVersionJsonConverter() },
    };

    private Task<ValueResponse<T>> SendRequestAsync<T>(JalvonoCommand command, params byte[] data) => SendRequestAsync<T>((byte)command, data);

    /// <summary>
    /// File names go out as UTF-8 bytes followed by one zero byte, so "blob" becomes five bytes.
    /// </summary>
    private static byte[] FileNameBytes(string name) => [.. Encoding.UTF8.GetBytes(name), 0];

    /// <summary>
    /// The firmware and bootloader versions of the module, with those of its devices.
    /// </summary>
    public override async Task<ValueResponse<SensorFirmwareInformation>> GetFirmwareInformationAsync()
    {
        var response = await SendRequestAsync<SensorFirmwareInformation>(JalvonoCommand.GetFirmwareInfo);
        // When the module does not answer GetFirmwareInfo successfully, the base implementation is
        // asked instead.
        return response.IsSuccessful ? response : await base.GetFirmwareInformationAsync();
    }

    /// <summary>
    /// One byte: 1 turns BLE streaming on, 0 turns it off.
    /// </summary>
    public Task<ValueResponse<int>> SetBleStreamingAsync(bool isOn) => SendRequestAsync<int>(JalvonoCommand.BleStreaming, (byte)(isOn ? 1 : 0));

    public Task<ValueResponse<int>> RemoveFile(string name) => SendRequestAsync<int>(JalvonoCommand.FileRemove, FileNameBytes(name));

    /// <summary>
    /// Restores a file from the module's safe copy (the blob as it was at the last calibration).
    /// </summary>
    public Task<ValueResponse<int>> RestoreFileFromSafe(string name) => SendRequestAsync<int>(JalvonoCommand.RestoreCalibrationData, FileNameBytes(name));

    /// <summary>
    /// Writes a file on the module: its name, size and CRC, its bytes in parts, the end.
    /// </summary>
    /// <returns>The response to the last command; its value is the module's status (JalvonoStatusCode).</returns>
    public async Task<ValueResponse<int>> SaveDataAsFile(string name, byte[] data, IProgress<double> progress = null, CancellationToken cancellationToken = default)
    {
        // The start request carries the zero-terminated name, the length as uint32 and the
        // CRC-16/CCITT of the whole data with start value 0xffff. The numbers are in the host's
        // byte order from BitConverter.
        var response = await SendRequestAsync<int>(JalvonoCommand.FileTransferStart,
            [.. FileNameBytes(name), .. BitConverter.GetBytes((uint)data.Length), .. BitConverter.GetBytes(Crc16Ccitt.CalculateCrc16Ccitt(data, 0xffff))]);

        // Each data request carries the uint32 offset before the bytes, and the loop stops at the
        // first unsuccessful part. Empty data skips the loop and goes straight to the end command.
        // Cancellation is checked before each part, after the start has already been sent.
        for (var offset = 0; response.IsSuccessful && offset < data.Length; offset += FileChunkSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var part = data[offset..Math.Min(offset + FileChunkSize, data.Length)];
            response = await SendRequestAsync<int>(JalvonoCommand.FileTransferData, [.. BitConverter.GetBytes((uint)offset), .. part]);
            // Reports the fraction sent so far; for 2500 bytes that is 0.4096, 0.8192 and 1.0.
            progress?.Report((double)(offset + part.Length) / data.Length);
        }

        // The end command is only sent when every earlier step succeeded; otherwise the failed
        // response is returned.
        return response.IsSuccessful ? await SendRequestAsync<int>(JalvonoCommand.FileTransferEnd) : response;
    }

    /// <summary>
    /// Reads a file from the module, part after part, and checks its CRC.
    /// </summary>
    public async Task<ValueResponse<byte[]>> GetFileAsync(string name, IProgress<double> progress = null)
    {
        // A fresh SensorFile for each read, filled by the response handler.
        receivingFile = new SensorFile { FileName = name, Progress = progress };
        ValueResponse<int> response;
        do
        {
            // Each request names the file and the number of bytes already received, so parts
            // arrive in order. The loop ends on a failure, on an empty part, or once the reported
            // file size is reached.
            response = await SendRequestAsync<int>(JalvonoCommand.FileTransferReceive, [.. FileNameBytes(name), .. BitConverter.GetBytes((uint)receivingFile.FileContent.Count)]);
        }
        while (response.IsSuccessful && response.Value > 0 && receivingFile.FileContent.Count < receivingFile.FileSize);

        // Success needs a successful last response, exactly FileSize bytes and a matching CRC.
        // Anything else returns the response with IsSuccessful false and no value.
        var result = new ValueResponse<byte[]>(response);
        if (response.IsSuccessful && receivingFile.FileContent.Count == receivingFile.FileSize && receivingFile.Crc == receivingFileCrc)
        {
            result.Value = receivingFile.FileContent.ToArray();
        }
        else
        {
            result.IsSuccessful = false;
        }

        return result;
    }

    public Task<ValueResponse<byte[]>> GetBlobBytes(IProgress<double> progress = null) => GetFileAsync(BlobFileName, progress);

    /// <summary>
    /// Writes a firmware or bootloader image as a file on the module and starts its update from it.
    /// </summary>
    public async Task<ValueResponse<int>> UdateFirmware(FirmwareEntity entity, byte[] data, bool isForced, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // Bootloader images are written as the file "bootloader" and everything else as
        // "firmware". The matching start command is only sent after a successful write, with 1 as
        // the forced flag.
        var isBootloader = entity == FirmwareEntity.Bootloader;
        var response = await SaveDataAsFile(isBootloader ? "bootloader" : "firmware", data, progress, cancellationToken);
        if (!response.IsSuccessful)
        {
            return response;
        }

        var command = isBootloader ? JalvonoCommand.FileUpdateBootloaderFirmwareStart : JalvonoCommand.FileUpdateApplicationFirmwareStart;
        return await SendRequestAsync<int>(command, (byte)(isForced ? 1 : 0));
    }

    /// <summary>
    /// Keeps the start stream parameters and stores them on the module.
    /// </summary>
    public Task<ValueResponse<int>> SaveStartStreamParametersAsync(JalvonoStartStreamParameters startStreamParameters)
    {
        // The property changes before the write, even if the write then fails.
        StartStreamParameters = startStreamParameters;
        using var stream = new MemoryStream();
        // Protobuf-net serialization, the format ReadAndSetStartStreamParametersAsync reads back.
        Serializer.Serialize(stream, startStreamParameters);
        return SaveDataAsFile(StartStreamParametersFileName, stream.ToArray());
    }

    public override async Task ReadAndSetStartStreamParametersAsync()
    {
        var response = await GetFileAsync(StartStreamParametersFileName);
        if (response.IsSuccessful)
        {
            // After a failed read the current parameters stay.
            StartStreamParameters = Serializer.Deserialize<JalvonoStartStreamParameters>(new ReadOnlySpan<byte>(response.Value));
        }
    }

    /// <summary>
    /// A blob with the default common, accelerometer and strain settings, combined in one application setting.
    /// </summary>
    public BlobContainer CreateDefaultBlob()
    {
        var container = new BlobContainer();
        var commonAppSettings = JalvonoDefaultBlobs.CreateCommonAppSettings();
        // Marks the blob as combined. The SensorExtensions methods check this flag to read and
        // write the strain and accelerometer settings inside CombinedAppSettings.
        commonAppSettings.IsCombinedAppSettings = true;
        container.SetCommonAppSettings(commonAppSettings);
        container.SetAppSettings(new CombinedAppSettings
        {
            Accelerometer = JalvonoDefaultBlobs.CreateDefaultAccelerometerAppSettings(),
            StrainSource = JalvonoDefaultBlobs.CreateDefaultStrainSourceAppSettings(),
        });
        return container;
    }

    /// <summary>
    /// Null when the blob has no container yet.
    /// </summary>
    public CommonAppSettings GetCommonAppSettings() => BaseSensorModule.Blob.Container?.GetCommonAppSettings();
}
