/*
 * Drives a two-channel strain gauge module. It decodes command responses into register values and
 * hands them to the base module, and parses streamed packets into timestamped samples per channel.
 * It exposes those channels to strain consumers through two CombineChannels instances. The
 * constructor creates the gauge and then calls SetUpForStreaming; that call must be repeated after
 * StartStreamParameters change so the combiners follow the new SamplesChannel sizes. Blob reads
 * and writes switch to a 16-bit common command for firmware older than LegacyFirmwareVersion.
 * Tool-identification and expected-device calls are delegated to shared handlers.
 */
using System.Collections.ObjectModel;
using NuGet.Versioning;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

public class Box2Sensor :
    SensorModuleType<Box2RawData, Box2StartStreamParameters>,
    Firmware.IFirmwareUpdateIsp,
    IStrainSource,
    IExpectedDevices,
    IToolIdentification
{
    /// <summary>
    /// Index 0 combines gauge channel 0 with channel 1, and index 1 combines channel 1 with channel
    /// 0. Both are built on the first SetUpForStreaming call and reused on later calls.
    /// </summary>
    private readonly CombineChannels[] combineChannels = new CombineChannels[2];
    public Box2Sensor(ISensorModule baseSensorModule) : base(baseSensorModule)
    {
        // Two channels, matching the two combiners and the two outputs of the raw data split.
        StrainGauge = new StrainGaugeAd7730(2);
        Sensors.Add(StrainGauge);
        SetUpForStreaming();
    }

    /// <summary>
    /// Maps device identifiers to display names. Both the current and the older Box2 variant are
    /// accepted.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            { "160785", "Box2" },
            { "2", "Box2Old" },
        });

    public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

    /// <summary>
    /// When the reported firmware is below this version, the legacy blob command path in
    /// GetBlobBytesAsync and WriteBlobBytesAsync is used.
    /// </summary>
    public static readonly SemanticVersion LegacyFirmwareVersion = SemanticVersion.Parse("0.41.0");

    public override Box2StartStreamParameters StartStreamParameters { get; set; } = new();

    public StrainGaugeAd7730 StrainGauge { get; set; }

    /// <summary>
    /// Builds a new list on each access. OfType drops null entries, so this list is empty only if
    /// SetUpForStreaming has not filled the array.
    /// </summary>
    IList<ISingleDataSource<double>> IStrainSource.Channels => combineChannels.OfType<ISingleDataSource<double>>()
        .ToList();

    double IStrainSource.SampleRate => StartStreamParameters.SampleRate;

    int IStrainSource.BufferSize => StartStreamParameters.BufferSize;

    /// <summary>
    /// The explicit IBufferSampling members report the same stream parameters as the IStrainSource
    /// members.
    /// </summary>
    double IBufferSampling.SampleRate => StartStreamParameters.SampleRate;
    int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;

    public byte IspProtocol { get; } = 1;
    public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
    {
        // Every register response handled here is passed on with unique id 0.
        const ushort uniqueId = 0;

        // Each Get response carries the register bytes followed by a ushort error word, so the
        // reads must follow that order. The register sizes are: status 1 byte, mode 2, filter 3,
        // DAC 1, offset 3, gain 3, buffer size 1.
        switch ((Box2Command)command)
        {
            case Box2Command.GetStatusRegister:
            {
                var statusRegister = StatusRegister.Create(binaryReader.ReadBytes(1));
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, statusRegister, uniqueId);
                break;
            }
            case Box2Command.GetModeRegister:
            {
                var modeRegister = ModeRegister.Create(binaryReader.ReadBytes(2));
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, modeRegister, uniqueId);
                break;
            }
            case Box2Command.GetFilterRegister:
            {
                var filterRegister = FilterRegister.Create(binaryReader.ReadBytes(3));
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, filterRegister, uniqueId);
                break;
            }
            case Box2Command.GetDacRegister:
            {
                var dacRegister = DacRegister.Create([binaryReader.ReadByte()]);
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, dacRegister, uniqueId);
                break;
            }
            case Box2Command.GetOffsetRegister:
            {
                // Offset and gain are passed on as raw 3-byte arrays rather than parsed register
                // objects.
                var offsetRegister = binaryReader.ReadBytes(3);
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, offsetRegister, uniqueId);
                break;
            }
            case Box2Command.GetGainRegister:
            {
                var gainRegister = binaryReader.ReadBytes(3);
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, gainRegister, uniqueId);
                break;
            }
            case Box2Command.GetBufferSize:
            {
                var bufferSize = binaryReader.ReadByte();
                var errors = binaryReader.ReadUInt16();

                BaseSensorModule.HandleResponse(packet, errors, bufferSize, uniqueId);
                break;
            }
            // Set commands return only a confirmation, which the base module handles generically.
            case Box2Command.SetModeRegister:
            case Box2Command.SetFilterRegister:
            case Box2Command.SetOffsetRegister:
            case Box2Command.SetGainRegister:
            case Box2Command.SetDacRegister:
            case Box2Command.SetBufferSize:
                BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                break;
            case Box2Command.SetToolNameCommand:
            case Box2Command.GetToolNameCommand:
            case Box2Command.SetToolIdCommand:
            case Box2Command.GetToolIdCommand:
                ToolIdentificationCommandHandler.HandleToolIdentificationResponse(
                    packet,
                    command,
                    binaryReader,
                    BaseSensorModule);
                break;

            case Box2Command.SetExpectedNumberOfConnectedDevices:
            case Box2Command.GetExpectedNumberOfConnectedDevices:
                ExpectedDevicesCommandHandler.HandleExpectedDevicesResponse(
                    packet,
                    command,
                    binaryReader,
                    BaseSensorModule);
                break;
            // Any command byte not listed here goes to HandleUnknownCommand.
            default:
                HandleUnknownCommand(packet, command, binaryReader);
                break;
        }
    }

    /// <summary>
    /// On the first call this builds both combiners. On later calls it only updates each combiner's
    /// BufferSize from SamplesChannel and resets it, which keeps existing consumers of
    /// IStrainSource.Channels attached to the same objects.
    /// </summary>
    public override void SetUpForStreaming()
    {
        if (combineChannels[0] is null)
        {
            // The primary and secondary channels are swapped between the two combiners, and each
            // combiner's buffer size comes from its own SamplesChannel entry.
            combineChannels[0] = new CombineChannels(StrainGauge.Channels[0],
                StrainGauge.Channels[1],
                (int)StartStreamParameters.SamplesChannel[0]);
        }
        else
        {
            combineChannels[0].BufferSize = (int)StartStreamParameters.SamplesChannel[0];
            combineChannels[0].Reset();
        }

        if (combineChannels[1] is null)
        {
            combineChannels[1] = new CombineChannels(StrainGauge.Channels[1],
                StrainGauge.Channels[0],
                (int)StartStreamParameters.SamplesChannel[1]);
        }
        else
        {
            combineChannels[1].BufferSize = (int)StartStreamParameters.SamplesChannel[1];
            combineChannels[1].Reset();
        }
    }

    /// <summary>
    /// The packet layout is: a uint32 relative time in milliseconds, a channel id byte, BufferSize
    /// samples, and then a ushort error word. The sample count is taken from the local
    /// StartStreamParameters, so it has to match the device configuration or every later field is
    /// read from the wrong offset.
    /// </summary>
    public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
    {
        var relativeTime = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());

        var channelId = binaryReader.ReadByte();

        uint[] buffer = new uint[StartStreamParameters.BufferSize];

        // When the mode register's WL flag is set, each sample is three bytes assembled
        // little-endian into the low 24 bits; for example, 0x01 0x02 0x03 gives 0x030201.
        // Otherwise each sample is a 16-bit value.
        if (StartStreamParameters.StrainGaugeModeRegister.WL)
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] =
                    binaryReader.ReadByte()
                    | (uint)binaryReader.ReadByte() << 8
                    | (uint)binaryReader.ReadByte() << 16;
            }
        }
        else
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = binaryReader.ReadUInt16();
            }
        }

        for (var i = 0; i < buffer.Length; i++)
        {
            // Sample i is timestamped (Length - i) sample periods before relativeTime, so the last
            // sample lands one period before it. For example, at 100 Hz with 4 samples the period
            // is 100000 ticks: i=0 gets relativeTime minus 40 ms, and i=3 gets relativeTime minus
            // 10 ms.
            var timeStamp = relativeTime.Subtract(
                    TimeSpan.FromTicks((long)Math.Round(10000000.0 / StartStreamParameters.SampleRate * (buffer.Length - i))))
                .Ticks;

            StrainGauge.Channels[channelId].AddValue(timeStamp, buffer[i]);
        }

        // The error word follows the samples and is recorded only in the raw data entry.
        var error = binaryReader.ReadUInt16();

        // A raw record is added only once the lazy raw source has been created, so no raw data is
        // built until something accesses that source.
        if (_rawDataSource.IsValueCreated)
        {
            _rawDataSource.Value.AddData(new Box2RawData(relativeTime, channelId, buffer, error), relativeTime.Ticks, true);
        }
    }

    /// <summary>
    /// Notifications are ignored for this module.
    /// </summary>
    public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
    {
    }

    /// <summary>
    /// Casts the Box2 command to its byte value for the base transport.
    /// </summary>
    protected void SendCommand(Box2Command command, params byte[] data)
    {
        base.SendCommand((byte)command, data);
    }

    protected Task<ValueResponse<T>> SendRequestAsync<T>(Box2Command command, params byte[] data)
    {
        return base.SendRequestAsync<T>((byte)command, data);
    }

    public Task<ValueResponse<byte>> GetBufferSizeAsync()
    {
        return SendRequestAsync<byte>(Box2Command.GetBufferSize);
    }

    public Task<ValueResponse<DacRegister>> GetDacRegisterAsync()
    {
        return SendRequestAsync<DacRegister>(Box2Command.GetDacRegister);
    }

    public Task<ValueResponse<FilterRegister>> GetFilterRegisterAsync()
    {
        return SendRequestAsync<FilterRegister>(Box2Command.GetFilterRegister);
    }

    public Task<ValueResponse<byte[]>> GetGainRegisterAsync()
    {
        return SendRequestAsync<byte[]>(Box2Command.GetGainRegister);
    }

    public Task<ValueResponse<byte[]>> GetOffsetRegisterAsync()
    {
        return SendRequestAsync<byte[]>(Box2Command.GetOffsetRegister);
    }

    public Task<ValueResponse<ModeRegister>> GetModeRegisterAsync()
    {
        return SendRequestAsync<ModeRegister>(Box2Command.GetModeRegister);
    }

    public Task<ValueResponse<StatusRegister>> GetStatusRegisterAsync()
    {
        return SendRequestAsync<StatusRegister>(Box2Command.GetStatusRegister);
    }

    /// <summary>
    /// Set requests return an int confirmation rather than a register value.
    /// </summary>
    public Task<ValueResponse<int>> SetBufferSizeAsync(byte bufferSize)
    {
        return SendRequestAsync<int>(Box2Command.SetBufferSize, bufferSize);
    }

    public Task<ValueResponse<int>> SetDacRegisterAsync(DacRegister dacRegister)
    {
        return SendRequestAsync<int>(Box2Command.SetDacRegister, dacRegister.GetBytes());
    }

    public Task<ValueResponse<int>> SetFilterRegisterAsync(FilterRegister filterRegister)
    {
        return SendRequestAsync<int>(Box2Command.SetFilterRegister, filterRegister.GetBytes());
    }

    public Task<ValueResponse<int>> SetGainRegisterAsync(byte[] gainRegister)
    {
        return SendRequestAsync<int>(Box2Command.SetGainRegister, gainRegister);
    }

    public Task<ValueResponse<int>> SetOffsetRegisterAsync(byte[] offsetRegister)
    {
        return SendRequestAsync<int>(Box2Command.SetOffsetRegister, offsetRegister);
    }

    public Task<ValueResponse<int>> SetModeRegisterAsync(ModeRegister modeRegister)
    {
        return SendRequestAsync<int>(Box2Command.SetModeRegister, modeRegister.GetBytes());
    }

    public override Task<ValueResponse<IndexedSubArray<byte>>> GetBlobBytesAsync(uint address, uint length)
    {
        // The legacy path applies only when the version is known and lower than
        // LegacyFirmwareVersion; a null version uses the base implementation.
        if (BaseSensorModule.Information.FirmwareVersion.Version is not null
            && BaseSensorModule.Information.FirmwareVersion.Version < LegacyFirmwareVersion)
        {
            // The legacy request holds only 16-bit address and length values, so the casts keep
            // the low 16 bits; for example, address 0x12345 is sent as 0x2345.
            using var binaryWriter = new BinaryWriter(new MemoryStream());
            binaryWriter.Write((ushort)address);
            binaryWriter.Write((ushort)length);
            return BaseSensorModule.SendCommonRequestAsync<IndexedSubArray<byte>>(CommonCommand.GetBlob,
                ((MemoryStream)binaryWriter.BaseStream).ToArray());
        }

        return base.GetBlobBytesAsync(address, length);
    }

    protected override Task<ValueResponse<int>> WriteBlobBytesAsync(IndexedSubArray<byte> bytesToWrite)
    {
        if (BaseSensorModule.Information.FirmwareVersion.Version is not null
            && BaseSensorModule.Information.FirmwareVersion.Version < LegacyFirmwareVersion)
        {
            // The legacy write payload is: a ushort index, a ushort byte count, then the data
            // bytes themselves.
            using var binaryWriter = new BinaryWriter(new MemoryStream());
            binaryWriter.Write((ushort)bytesToWrite.Index);
            binaryWriter.Write((ushort)bytesToWrite.SubArray.Length);
            binaryWriter.Write(bytesToWrite.SubArray);
            return BaseSensorModule.SendCommonRequestAsync<int>(CommonCommand.SetBlob,
                ((MemoryStream)binaryWriter.BaseStream).ToArray());
        }

        return base.WriteBlobBytesAsync(bytesToWrite);
    }
    /// <summary>
    /// The expected-device and tool-identification calls all delegate to the shared command
    /// handlers, passing the base module.
    /// </summary>
    public Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync() =>
        ExpectedDevicesCommandHandler.GetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule);

    public Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(byte expectedNumberOfConnectedDevices) =>
        ExpectedDevicesCommandHandler.SetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule, expectedNumberOfConnectedDevices);

    public Task<ValueResponse<string>> GetToolIdAsync() =>
        ToolIdentificationCommandHandler.GetToolIdAsync(BaseSensorModule);

    public Task<ValueResponse<int>> SetToolIdAsync(string toolId) =>
        ToolIdentificationCommandHandler.SetToolIdAsync(BaseSensorModule, toolId);

    public Task<ValueResponse<string>> GetToolNameAsync() =>
        ToolIdentificationCommandHandler.GetToolNameAsync(BaseSensorModule);

    public Task<ValueResponse<int>> SetToolNameAsync(string name) =>
        ToolIdentificationCommandHandler.SetToolNameAsync(BaseSensorModule, name);

}
