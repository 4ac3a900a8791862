/*
 * Represents a tool's fixed identity and limits. It is built either from the common app settings
 * of a blob container or from a binary record, and GetBytes packs it back into a 117-byte record
 * ending in a CRC.
 */
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using System;
using System.IO;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

public class FixedToolInfo
{
    public byte Version { get; set; } = 1;

    public FixedToolInfo(BlobContainer blobContainer)
    {
        // A null container or null settings leaves each limit at 0 and ProductCode null;
        // Math.Round uses banker's rounding, so 2.5 becomes 2.
        var commonAppSettings = blobContainer?.GetCommonAppSettings();

        MaximumLoad = (int)Math.Round(commonAppSettings?.LoadMaximum ?? 0);
        MaximumTemperature = (int)Math.Round(commonAppSettings?.TemperatureMaximum ?? 0);
        MaximumPressure = (int)Math.Round(commonAppSettings?.CoolantPressureMaximum ?? 0);
        ProductCode = commonAppSettings?.AdapterName;
    }

    /// <summary>
    /// Reads 119 bytes: the version, three 32-byte zero-padded UTF-8 strings with their padding
    /// trimmed, five 32-bit integers including the stored CRC, and a 16-bit status.
    /// </summary>
    public FixedToolInfo(BinaryReader binaryReader)
    {
        Version = binaryReader.ReadByte();
        SerialNumber = Encoding.UTF8.GetString(binaryReader.ReadBytes(32)).TrimEnd('\0');
        ProductCode = Encoding.UTF8.GetString(binaryReader.ReadBytes(32)).TrimEnd('\0');
        DefaultToolName = Encoding.UTF8.GetString(binaryReader.ReadBytes(32)).TrimEnd('\0');
        HardwareVersion = binaryReader.ReadInt32();
        MaximumTemperature = binaryReader.ReadInt32();
        MaximumLoad = binaryReader.ReadInt32();
        MaximumPressure = binaryReader.ReadInt32();
        Crc = binaryReader.ReadInt32();
        Status = binaryReader.ReadUInt16();
    }

    public string SerialNumber { get; set; }

    public string ProductCode { get; set; }

    public string DefaultToolName { get; set; }

    public int HardwareVersion { get; set; }

    public int MaximumTemperature { get; set; }

    public int MaximumLoad { get; set; }

    public int MaximumPressure { get; set; }

    public int Crc { get; set; }

    public ushort Status { get; set; }

    public override string ToString()
    {
        return $"SerialNumber: {SerialNumber}, ProductCode: {ProductCode}, Name: {DefaultToolName}";
    }

    public byte[] GetBytes()
    {
        // Holds 1 + 3 × 32 + 4 × 4 = 113 bytes of data plus a 4-byte CRC; Status and the Crc
        // property are not written.
        var result = new byte[117];
        int index = 0;
        result[index] = Version;
        index += 1;
        // A null string writes nothing, so its 32-byte slot stays zero-filled and the reading
        // constructor trims it back to empty.
        Encoding.UTF8.GetBytes(SerialNumber ?? "").CopyTo(result, index);
        index += 32;
        Encoding.UTF8.GetBytes(ProductCode ?? "").CopyTo(result, index);
        index += 32;
        Encoding.UTF8.GetBytes(DefaultToolName ?? "").CopyTo(result, index);
        index += 32;
        BitConverter.GetBytes(HardwareVersion).CopyTo(result, index);
        index += 4;
        BitConverter.GetBytes(MaximumTemperature).CopyTo(result, index);
        index += 4;
        BitConverter.GetBytes(MaximumLoad).CopyTo(result, index);
        index += 4;
        BitConverter.GetBytes(MaximumPressure).CopyTo(result, index);
        index += 4;
        // The CRC-16 with seed 0xffff covers bytes 0 to 112 and is stored widened to four bytes at
        // offset 113.
        BitConverter.GetBytes((int)Crc16Ccitt.CalculateCrc16Ccitt(result[0..113], 0xffff)).CopyTo(result, index);

        return result;
    }
}
