/*
 * Reverses the byte order of 16-, 32- and 64-bit integers, and through EnsureEndianness converts a
 * value only when the machine's byte order differs from the one requested. Each signed overload
 * casts to the unsigned type of the same width, swaps there and casts back. The shifts on the
 * unsigned value are therefore logical, and the sign bit moves like any other bit instead of being
 * copied into the vacated positions.
 */
using System;

namespace Eldatix.Mitedor.Common.Extensions;

public static class EndiannessExtensions
{
    public static ulong SwapEndianness(this ulong value)
    {
        // Swap adjacent 32-bit blocks
        value = value >> 32 | value << 32;
        // Then swap adjacent 16-bit blocks
        value = (value & 0xFFFF0000_FFFF0000) >> 16 | (value & 0x0000FFFF_0000FFFF) << 16;
        // Then swap adjacent 8-bit blocks
        value = (value & 0xFF00FF00_FF00FF00) >> 8 | (value & 0x00FF00FF_00FF00FF) << 8;

        // Trace: 0x0102030405060708 becomes 0x0506070801020304 after the 32-bit swap,
        // 0x0708050603040102 after the 16-bit swap and 0x0807060504030201 after the 8-bit swap.
        return value;
    }

    public static long SwapEndianness(this long value)
    {
        return (long) ((ulong) value).SwapEndianness();
    }

    public static uint SwapEndianness(this uint value)
    {
        // Swap adjacent 16-bit blocks
        value = (value >> 16) | (value << 16);
        // Then swap adjacent 8-bit blocks
        value = ((value & 0xFF00FF00) >> 8) | ((value & 0x00FF00FF) << 8);

        // Trace: 0x11223344 becomes 0x33441122 after the 16-bit swap and 0x44332211 after the byte
        // swap.
        return value;
    }

    public static int SwapEndianness(this int value)
    {
        return (int) ((uint) value).SwapEndianness();
    }

    public static ushort SwapEndianness(this ushort value)
    {
        // The ushort is promoted to int, so the masks and shifts work in 32 bits and the cast
        // keeps the low 16 bits; for example, 0x1234 becomes 0x3412.
        return (ushort) (((value & 0xFF00) >>> 8) | ((value & 0x00FF) << 8));
    }

    public static short SwapEndianness(this short value)
    {
        return (short) ((ushort) value).SwapEndianness();
    }

    public static ulong EnsureEndianness(this ulong value, bool isTargetLittleEndian)
    {
        // BitConverter.IsLittleEndian gives the machine's order. On a little-endian machine,
        // passing false turns 0x12345678 into 0x78563412, while passing true returns the value
        // unchanged.
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }

    public static long EnsureEndianness(this long value, bool isTargetLittleEndian)
    {
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }

    public static uint EnsureEndianness(this uint value, bool isTargetLittleEndian)
    {
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }

    public static int EnsureEndianness(this int value, bool isTargetLittleEndian)
    {
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }

    public static ushort EnsureEndianness(this ushort value, bool isTargetLittleEndian)
    {
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }

    public static short EnsureEndianness(this short value, bool isTargetLittleEndian)
    {
        return BitConverter.IsLittleEndian == isTargetLittleEndian ? value : value.SwapEndianness();
    }
}
