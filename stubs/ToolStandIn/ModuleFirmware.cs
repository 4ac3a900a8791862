// Stand-in for the tool (README, "Stand-ins"): what the firmware of every sensor module of the tool answers (the common
// commands of the Electronics' Commands.cs, in the layouts SensorModule reads), and its blob memory, which keeps what the host
// writes for as long as the program runs.
using System.Security.Cryptography;
using System.Text;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;

namespace ToolStandIn;

public abstract class ModuleFirmware
{
    private const uint BlobSize = 4096;
    private const uint BlobBufferSize = 256;
    private const ushort HardwareVersion = 3;
    private const uint FirmwareMinor = 45;
    private const uint FirmwarePatch = 2;
    private const string FirmwareBuildDate = "Mar 14 2024";
    private const string FirmwareBuildTime = "10:21:07";

    private readonly byte[] blob = new byte[BlobSize];
    private ushort packetCount;

    protected ModuleFirmware(ushort address, uint deviceTypeId, uint cpuClockHz, string toolName)
    {
        Address = address;
        DeviceTypeId = deviceTypeId;
        CpuClockHz = cpuClockHz;
        Guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{toolName}/{deviceTypeId}")));
        Array.Fill(blob, (byte)0xFF);
    }

    public ushort Address { get; }

    public uint DeviceTypeId { get; }

    public uint CpuClockHz { get; }

    public Guid Guid { get; }

    /// <summary>
    /// The modules that hang on this one (the root's peripherals).
    /// </summary>
    public virtual IReadOnlyList<ModuleFirmware> Children { get; } = [];

    /// <summary>
    /// Whether the module has power (the root switches its peripherals' power); one without answers nothing.
    /// </summary>
    public bool IsPowered { get; set; } = true;

    public bool IsStreaming { get; private set; }

    /// <summary>
    /// The clock time (s since power-on) the stream started at.
    /// </summary>
    protected double StreamStart { get; private set; }

    /// <summary>
    /// Writes what the factory leaves in the blob memory: the container serialized as the host reads it (BlobData).
    /// </summary>
    protected void WriteFactoryBlob(BlobContainer container)
    {
        var blobData = new BlobData
        {
            Information = new BlobInformation { BlobSize = BlobSize, BlobBufferSize = BlobBufferSize, StorageType = BlobStorageType.Eeprom },
            Container = container,
        };
        blobData.GetBytesEntireBlob().CopyTo(blob, 0);
    }

    /// <summary>
    /// Counts the packets this module sends, as the host counts them per source.
    /// </summary>
    public ushort NextPacketCount() => packetCount++;

    /// <summary>
    /// Answers an application data request <c>[command, arguments, request id]</c> at clock time <paramref name="now"/>
    /// (s since power-on): <c>[0x64, command, values, request id]</c>, or <c>[0x67, command, request id]</c> for a
    /// command the module does not know; null for the host's own answers to the module's packets.
    /// </summary>
    public byte[]? Answer(byte[] request, double now)
    {
        if (request.Length == 0 || request[0] == (byte)DataType.Response)
        {
            return null;
        }

        var command = request[0];
        var requestId = request.Length >= 3 ? request[^2..] : [];
        var arguments = request.Length >= 3 ? request[1..^2] : request[1..];
        var values = AnswerCommon(command, arguments, now) ?? AnswerSpecific(command, arguments, now);

        return values is null
            ? [(byte)DataType.UnknownCommand, command, .. requestId]
            : [(byte)DataType.Response, command, .. values, .. requestId];
    }

    private byte[]? AnswerCommon(byte command, byte[] arguments, double now)
    {
        using var values = new MemoryStream();
        using var writer = new BinaryWriter(values);
        switch ((CommonCommand)command)
        {
            case CommonCommand.GetInformation:
                writer.Write(Guid.ToByteArray());
                writer.Write(HardwareVersion);
                writer.Write((ushort)FirmwareMinor);
                writer.Write((ushort)FirmwarePatch);
                writer.Write(Encoding.ASCII.GetBytes(FirmwareBuildDate));
                writer.Write(Encoding.ASCII.GetBytes(FirmwareBuildTime));
                break;
            case CommonCommand.GetFirmwareVersion:
                writer.Write(0u);
                writer.Write(FirmwareMinor);
                writer.Write(FirmwarePatch);
                writer.Write((byte)0);
                writer.Write(Encoding.ASCII.GetBytes(FirmwareBuildDate));
                writer.Write(Encoding.ASCII.GetBytes(FirmwareBuildTime));
                break;
            case CommonCommand.GetDeviceType:
                writer.Write(DeviceTypeId);
                break;
            case CommonCommand.GetCpuClockSpeed:
                writer.Write(CpuClockHz);
                break;
            case CommonCommand.GetBlobInformation:
                writer.Write(BlobSize);
                writer.Write(BlobBufferSize);
                writer.Write((byte)BlobStorageType.Eeprom);
                break;
            case CommonCommand.GetBlob:
            {
                var address = Math.Min(BitConverter.ToUInt32(arguments, 0), BlobSize);
                var length = Math.Min(BitConverter.ToUInt32(arguments, 4), BlobSize - address);
                writer.Write(blob, (int)address, (int)length);
                writer.Write(address);
                writer.Write(length);
                break;
            }
            case CommonCommand.SetBlob:
            {
                var address = BitConverter.ToUInt32(arguments, 0);
                var length = BitConverter.ToUInt32(arguments, 4);
                if (address + length > BlobSize || arguments.Length < 8 + length)
                {
                    writer.Write((byte)1);
                    break;
                }

                Array.Copy(arguments, 8, blob, address, length);
                writer.Write((byte)0);
                break;
            }
            case CommonCommand.EraseBlob:
                Array.Fill(blob, (byte)0xFF);
                writer.Write((byte)0);
                break;
            case CommonCommand.GetBlobCrc:
                writer.Write(Crc16Ccitt.CalculateCrc16Ccitt(blob));
                break;
            case CommonCommand.StartStream:
                if (!TrySetStartStreamParameters(arguments))
                {
                    writer.Write((byte)1);
                    break;
                }

                StartStream(now);
                writer.Write((byte)0);
                break;
            case CommonCommand.StopStream:
            case CommonCommand.Reboot:
                StopStream();
                writer.Write((byte)0);
                break;
            default:
                return null;
        }

        writer.Flush();
        return values.ToArray();
    }

    /// <summary>
    /// Answers a command of the module's family, or null when it does not know the command.
    /// </summary>
    protected abstract byte[]? AnswerSpecific(byte command, byte[] arguments, double now);

    /// <summary>
    /// Takes the start stream parameters (the layout of the family's StartStreamParameters.GetBytes).
    /// </summary>
    protected abstract bool TrySetStartStreamParameters(byte[] arguments);

    public void StartStream(double now)
    {
        StreamStart = now;
        IsStreaming = true;
        OnStreamStarted();
    }

    public void StopStream() => IsStreaming = false;

    protected virtual void OnStreamStarted()
    {
    }

    /// <summary>
    /// The stream packets due by clock time <paramref name="now"/> (s since power-on), each <c>[0x65, …]</c>.
    /// </summary>
    public abstract IEnumerable<byte[]> TakeStreamPackets(double now);

    /// <summary>
    /// The packets of one stream: <paramref name="samplesPerPacket"/> samples at <paramref name="sampleRate"/> from
    /// the stream's start, each packet written by <paramref name="writePacket"/> (given the times of its samples, s
    /// since power-on). A stream that fell more than a second behind skips to now.
    /// </summary>
    protected IEnumerable<byte[]> TakeBufferedPackets(double now, double sampleRate, int samplesPerPacket, ref long sampleIndex,
        Action<BinaryWriter, double[]> writePacket)
    {
        var packets = new List<byte[]>();
        if (!IsStreaming || !IsPowered || sampleRate <= 0 || samplesPerPacket <= 0)
        {
            return packets;
        }

        if (now - (StreamStart + sampleIndex / sampleRate) > 1)
        {
            sampleIndex = (long)((now - StreamStart) * sampleRate) - samplesPerPacket;
        }

        while (StreamStart + (sampleIndex + samplesPerPacket) / sampleRate <= now)
        {
            var times = new double[samplesPerPacket];
            for (var i = 0; i < samplesPerPacket; i++)
            {
                times[i] = StreamStart + (sampleIndex + i + 1) / sampleRate;
            }

            using var packet = new MemoryStream();
            using var writer = new BinaryWriter(packet);
            writer.Write((byte)DataType.Stream);
            writer.Write(Milliseconds(times[^1]));
            writePacket(writer, times);
            writer.Flush();
            packets.Add(packet.ToArray());
            sampleIndex += samplesPerPacket;
        }

        return packets;
    }

    /// <summary>
    /// The module's clock in milliseconds (its stream time stamps).
    /// </summary>
    protected static uint Milliseconds(double seconds) => (uint)Math.Round(seconds * 1000);

    protected static byte[] Confirmation(byte result = 0) => [result];
}
