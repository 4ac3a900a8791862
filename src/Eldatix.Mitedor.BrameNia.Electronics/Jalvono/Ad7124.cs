/*
 * Byte-backed enums name filter, reference, gain and power-mode settings; casting a member to byte
 * yields its listed or implicit code.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono
{
    public enum Ad7124FilterType : byte
    {
        Sinc4 = 0x00,
        Sinc3 = 0x02,
        Sinc4FastSettling = 0x04,
        Sinc3FastSettling = 0x05,
        Post27_27 = 0x48,
        Post25 = 0x49,
        Post20 = 0x4B,
        Post16_7 = 0x4C
    }

    public enum Ad7124ReferenceSource : byte
    {
        RefIn1 = 0x00,
        InternalReference = 0x02,
        AVdd = 0x03
    }

    /// <summary>
    /// Levels take implicit values 0 through 7 in declaration order, so reordering or inserting
    /// members changes every later code.
    /// </summary>
    public enum Ad7124PgaGain : byte
    {
        Level0,
        Level1,
        Level2,
        Level3,
        Level4,
        Level5,
        Level6,
        Level7
    }

    public enum Ad7124PowerMode : byte
    {
        Low,
        Medium,
        High
    }
}
