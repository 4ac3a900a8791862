using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware;

/// <summary>
/// A sensor module type that takes its firmware in application (IAP): the image in packets over the common IAP command.
/// </summary>
public interface IFirmwareUpdateIap
{
    int PacketSize { get; }
}

/// <summary>
/// A sensor module type that takes its firmware through its bootloader (ISP): protocol 1 is the text (UU-encoded)
/// bootloader, other values the framed (0x5A) bootloader.
/// </summary>
public interface IFirmwareUpdateIsp
{
    byte IspProtocol { get; }
}

public enum IapFirmwareUpdateResult
{
    Ok,
    IapTimeout,
    LengthError,
    CrcTimeout,
    CrcError,
    UnknownError,
}

public enum IspFirmwareUpdateResult
{
    Ok,
    Error,
    UnknownError,
    IsRootNode,
    IsNotRootNode,
    NodeNotFound,
    SetIspModeTimeout,
    SetIspModeError,
    SetAutoBaudError,
    WriteToRamError,
    UnlockTimeout,
    EraseTimeout,
    CopyRamToFlashError,
}

/// <summary>
/// The state of the bootloader dialogue: the answer the update waits for.
/// </summary>
public enum IspState
{
    AcceptingCommands,
    FirstSynchronized,
    SecondSynchronized,
    SynchronizedOk,
    CpuClockSpeed,
    CpuClockSpeedOk,
    DisableEcho,
    DisableEchoResponse,
    UnlockResponse,
    PrepareWriteFlashResponse,
    EraseFlashResponse,
    WriteToRamResponse,
    ChecksumResponse,
    CopyRamToFlashResponse,
    ResendLast,
    Completed,
    Error,
}

/// <summary>
/// The firmware of a sensor module against the bundled firmware. The parts name some states twice:
/// those names share a value.
/// </summary>
public enum FirmwareState
{
    UpToDate = 0,
    Ok = UpToDate,
    NoUpdateRequired = UpToDate,
    Unknown = 1,
    NoBundledFirmwareOnHost = 2,
    UpdateAvailable = 3,
    UpdateSuggested = UpdateAvailable,
    UpdateRequired = 4,
    Outdated = UpdateRequired,
    UpdateSuggestedLowVoltage = 5,
    UpdateRequiredLowVoltage = 6,
    UpdateRequiredBatteryLow = UpdateRequiredLowVoltage,
    UpdateRequiredBatteryOk = 7,
    UpdateNotSupported = 8,
}

public enum HexFormatErrorCode
{
    None = 0,
    NoData,
    InvalidStartCode,
    InvalidRecord,
    ChecksumMismatch,
    UnsupportedRecordType,
    MissingEndOfFile,
}

/// <summary>
/// Reads a firmware image in Intel HEX format.
/// </summary>
public static class HexReader
{
    /// <summary>
    /// Reads the records of <paramref name="stream"/> into the image from its lowest address to its highest; bytes
    /// that no record gives are 0xFF (erased flash).
    /// </summary>
    public static HexFormatErrorCode Read(Stream stream, out byte[] bytes)
    {
        bytes = null;
        var records = new List<(uint Address, byte[] Data)>();
        uint baseAddress = 0;
        var isEndOfFile = false;

        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
        string line;
        while (!isEndOfFile && (line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line[0] != ':')
            {
                return HexFormatErrorCode.InvalidStartCode;
            }

            byte[] record;
            try
            {
                record = Convert.FromHexString(line.AsSpan(1));
            }
            catch (FormatException)
            {
                return HexFormatErrorCode.InvalidRecord;
            }

            if (record.Length < 5 || record.Length != record[0] + 5)
            {
                return HexFormatErrorCode.InvalidRecord;
            }

            if ((byte)record.Sum(b => b) != 0)
            {
                return HexFormatErrorCode.ChecksumMismatch;
            }

            var data = record[4..^1];
            switch (record[3])
            {
                case 0x00: // data
                    records.Add((baseAddress + (uint)(record[1] << 8 | record[2]), data));
                    break;
                case 0x01: // end of file
                    isEndOfFile = true;
                    break;
                case 0x02: // extended segment address
                    baseAddress = (uint)(data[0] << 8 | data[1]) << 4;
                    break;
                case 0x04: // extended linear address
                    baseAddress = (uint)(data[0] << 8 | data[1]) << 16;
                    break;
                case 0x03: // start segment address
                case 0x05: // start linear address
                    break;
                default:
                    return HexFormatErrorCode.UnsupportedRecordType;
            }
        }

        if (!isEndOfFile)
        {
            return HexFormatErrorCode.MissingEndOfFile;
        }

        if (records.Count == 0)
        {
            return HexFormatErrorCode.NoData;
        }

        var start = records.Min(r => r.Address);
        var image = new byte[records.Max(r => r.Address + r.Data.Length) - start];
        Array.Fill(image, (byte)0xFF);
        foreach (var (address, data) in records)
        {
            data.CopyTo(image, address - start);
        }

        bytes = image;
        return HexFormatErrorCode.None;
    }
}
