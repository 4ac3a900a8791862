namespace Eldatix.Mitedor.Common.DataIntegrity.Crc;

/// <summary>
/// CRC-16/CCITT: polynomial 0x1021, most significant bit first, no reflection and no final xor.
/// The second argument is the initial value: 0xFFFF (the default) gives CRC-16/CCITT-FALSE, 0 gives
/// CRC-16/XMODEM, and a previous result continues the checksum over the next block.
/// </summary>
public static class Crc16Ccitt
{
    private const ushort Polynomial = 0x1021;

    public static ushort CalculateCrc16Ccitt(byte[] bytes, ushort crc = 0xFFFF)
    {
        foreach (var b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
            }
        }

        return crc;
    }
}
