/*
 * Stores and reads fixed-width integers packed back to back in a byte array. Each call copies the
 * bytes spanned by slot index into an 8-byte buffer, treats them as a long via BitConverter,
 * shifts by the bit offset and masks, then writes the bytes back. The slot must fit within 8 bytes
 * after its start offset.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public static class NumberBitsPacker
    {
        public static void SetInteger(byte[] byteArray, int index, int numberOfBitsPerInteger, long value)
        {
            var startBit = index * numberOfBitsPerInteger;
            var byteIndexStart = startBit / 8;
            var startBitPosition = startBit % 8;
            // Example: index 3 with 5 bits gives startBit 15, so bytes 1 and 2 and a shift of 7.
            var byteIndexEnd = (startBit + numberOfBitsPerInteger - 1) / 8;
            var bytes = new byte[8];
            for (var k = byteIndexStart; k <= byteIndexEnd; k++)
            {
                bytes[k - byteIndexStart] = byteArray[k];
            }

            long mask = (1L << numberOfBitsPerInteger) - 1;
            mask <<= startBitPosition;
            mask = ~mask;
            // Only the slot's bits are cleared, so value must be non-negative and fit in
            // numberOfBitsPerInteger bits to keep neighbouring slots intact.
            bytes = BitConverter.GetBytes((BitConverter.ToInt64(bytes, 0) & mask) | (value << startBitPosition));
            for (var k = byteIndexStart; k <= byteIndexEnd; k++)
            {
                byteArray[k] = bytes[k - byteIndexStart];
            }
        }

        public static long GetInteger(byte[] byteArray, int index, int numberOfBitsPerInteger)
        {
            var startBit = index * numberOfBitsPerInteger;
            var byteIndexStart = startBit / 8;
            var startBitPosition = startBit % 8;
            var byteIndexEnd = (startBit + numberOfBitsPerInteger - 1) / 8;
            var bytes = new byte[8];
            for (var k = byteIndexStart; k <= byteIndexEnd; k++)
            {
                bytes[k - byteIndexStart] = byteArray[k];
            }

            // Shifting down aligns the slot to bit 0, and the mask then drops neighbouring bits
            // and any sign-extended bits.
            var value = BitConverter.ToInt64(bytes, 0) >> startBitPosition;
            long mask = (1L << numberOfBitsPerInteger) - 1;
            return value & mask;
        }
    }
}
