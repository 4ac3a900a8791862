/*
 * Extension helpers for the numeric types test whether a value lies in an inclusive range, clamp
 * it, and rescale it linearly from one range to another. There are overloads for each source type
 * (double, float, Half, long, int, short) crossed with each target type. Several Half and
 * integer-target overloads delegate to the double versions, so they share its rounding. Map
 * overloads from floating sources to integer targets round with Math.Round. Overloads from integer
 * sources to integer targets use integer division, which truncates toward zero.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public static class NumberOperations
    {
        /// <summary>
        /// Both bounds are inclusive, and a NaN value or bound makes a comparison false, so the
        /// result is false. When minimum exceeds maximum, no value passes.
        /// </summary>
        public static bool IsInRange(this double value, double minimum, double maximum)
        {
            return value >= minimum && value <= maximum;
        }

        public static bool IsInRange(this float value, float minimum, float maximum)
        {
            return value >= minimum && value <= maximum;
        }

        public static bool IsInRange(this Half value, Half minimum, Half maximum)
        {
            return value >= minimum && value <= maximum;
        }

        public static bool IsInRange(this long value, long minimum, long maximum)
        {
            return value >= minimum && value <= maximum;
        }

        public static bool IsInRange(this int value, int minimum, int maximum)
        {
            return value >= minimum && value <= maximum;
        }

        public static bool IsInRange(this short value, short minimum, short maximum)
        {
            return value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Clamps by raising the value to minimum, then lowering it to maximum. When minimum
        /// exceeds maximum the result is always maximum, e.g. SetBetween(5, 10, 0) gives
        /// Max(5,10)=10, then Min(10,0)=0. Math.Max and Math.Min on double propagate NaN, so a NaN
        /// value comes back as NaN.
        /// </summary>
        public static double SetBetween(this double value, double minimum, double maximum)
        {
            return System.Math.Min(System.Math.Max(value, minimum), maximum);
        }
        public static float SetBetween(this float value, float minimum, float maximum)
        {
            return System.Math.Min(System.Math.Max(value, minimum), maximum);
        }
        /// <summary>
        /// Clamps in double and narrows back. Widening Half to double is exact, so the result is
        /// one of the three inputs and converts back without loss.
        /// </summary>
        public static Half SetBetween(this Half value, Half minimum, Half maximum)
        {
            return (Half)SetBetween((double)value, (double)minimum, (double)maximum);
        }
        public static long SetBetween(this long value, long minimum, long maximum)
        {
            return System.Math.Min(System.Math.Max(value, minimum), maximum);
        }
        public static int SetBetween(this int value, int minimum, int maximum)
        {
            return System.Math.Min(System.Math.Max(value, minimum), maximum);
        }
        public static short SetBetween(this short value, short minimum, short maximum)
        {
            return System.Math.Min(System.Math.Max(value, minimum), maximum);
        }

        /// <summary>
        /// Linear interpolation scales the value's offset within the source range by the ratio of
        /// the range widths, then shifts it to the target minimum. For example, 5 in 0..10 mapped
        /// to 100..200 gives 5*100/10+100 = 150. Values outside the source range extrapolate rather
        /// than clamp, and reversed ranges invert the mapping. An equal source minimum and maximum
        /// divides by zero, which gives infinity or NaN here.
        /// </summary>
        public static double Map(this double value, double sourceMinimum, double sourceMaximum, double targetMinimum, double targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static float Map(this double value, double sourceMinimum, double sourceMaximum, float targetMinimum, float targetMaximum)
        {
            // The quotient is computed in double and narrowed to float, and targetMinimum is then
            // added in float arithmetic.
            return (float)((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static Half Map(this double value, double sourceMinimum, double sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            // The target width is subtracted in Half precision before it is widened, and the final
            // addition is also in Half. The result therefore carries Half rounding, about three
            // significant decimal digits.
            return (Half)((value - sourceMinimum) * (double)(targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static long Map(this double value, double sourceMinimum, double sourceMaximum, long targetMinimum, long targetMaximum)
        {
            // Math.Round uses banker's rounding by default, so midpoints go to the even integer.
            // For example, 0.25 in 0..1 mapped to 0..10 gives 2.5, which rounds to 2, while 3.5
            // would round to 4.
            return (long)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }
        public static int Map(this double value, double sourceMinimum, double sourceMaximum, int targetMinimum, int targetMaximum)
        {
            return (int)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }
        public static short Map(this double value, double sourceMinimum, double sourceMaximum, short targetMinimum, short targetMaximum)
        {
            return (short)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        public static double Map(this float value, float sourceMinimum, float sourceMaximum, double targetMinimum, double targetMaximum)
        {
            // The float offset is multiplied by the double target width, so the division and the
            // result are in double.
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }

        public static float Map(this float value, float sourceMinimum, float sourceMaximum, float targetMinimum, float targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static Half Map(this float value, float sourceMinimum, float sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            return (Half)((value - sourceMinimum) * (float)(targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static long Map(this float value, float sourceMinimum, float sourceMaximum, long targetMinimum, long targetMaximum)
        {
            return (long)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }
        public static int Map(this float value, float sourceMinimum, float sourceMaximum, int targetMinimum, int targetMaximum)
        {
            return (int)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }
        public static short Map(this float value, float sourceMinimum, float sourceMaximum, short targetMinimum, short targetMaximum)
        {
            return (short)System.Math.Round(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        public static double Map(this Half value, Half sourceMinimum, Half sourceMaximum, double targetMinimum, double targetMaximum)
        {
            return ((double)(value - sourceMinimum) * (targetMaximum - targetMinimum) / (double)(sourceMaximum - sourceMinimum)) + targetMinimum;
        }

        public static float Map(this Half value, Half sourceMinimum, Half sourceMaximum, float targetMinimum, float targetMaximum)
        {
            return (float)(((float)(value - sourceMinimum) * (targetMaximum - targetMinimum) / (float)(sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        public static Half Map(this Half value, Half sourceMinimum, Half sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            // Every step is Half arithmetic, so an intermediate product can exceed Half's maximum
            // of 65504 and become infinity even when the final value would fit. For example, value
            // 500 mapped from 0..1000 to 0..1000 forms 500*1000.
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }

        public static long Map(this Half value, Half sourceMinimum, Half sourceMaximum, long targetMinimum, long targetMaximum)
        {
            // Widening to double and calling the double overload gives the same round-half-to-even
            // result.
            return Map((double)value, (double)sourceMinimum, (double)sourceMaximum, targetMinimum, targetMaximum);
        }

        public static int Map(this Half value, Half sourceMinimum, Half sourceMaximum, int targetMinimum, int targetMaximum)
        {
            return Map((double)value, (double)sourceMinimum, (double)sourceMaximum, targetMinimum, targetMaximum);
        }

        public static short Map(this Half value, Half sourceMinimum, Half sourceMaximum, short targetMinimum, short targetMaximum)
        {
            return Map((double)value, (double)sourceMinimum, (double)sourceMaximum, targetMinimum, targetMaximum);
        }

        public static double Map(this long value, long sourceMinimum, long sourceMaximum, double targetMinimum, double targetMaximum)
        {
            // The long offset is multiplied by a double width, so the division is floating-point
            // and nothing is truncated.
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static float Map(this long value, long sourceMinimum, long sourceMaximum, float targetMinimum, float targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }

        public static Half Map(this long value, long sourceMinimum, long sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            // Routes through the long-to-double overload and narrows the result to Half.
            return (Half)Map(value, sourceMinimum, sourceMaximum, (double)targetMinimum, (double)targetMaximum);
        }

        public static long Map(this long value, long sourceMinimum, long sourceMaximum, long targetMinimum, long targetMaximum)
        {
            // The arithmetic is all integer. Multiplying before dividing keeps precision, and the
            // division truncates toward zero. For example, 5 in 0..10 mapped to 0..3 gives 15/10 =
            // 1, plus 0 = 1, not 2. An equal source minimum and maximum throws
            // DivideByZeroException.
            return (((value - sourceMinimum) * (targetMaximum - targetMinimum)) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }

        public static int Map(this long value, long sourceMinimum, long sourceMaximum, int targetMinimum, int targetMaximum)
        {
            // The scaled offset is cast to int, and targetMinimum is then added in int arithmetic.
            return (int)((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static short Map(this long value, long sourceMinimum, long sourceMaximum, short targetMinimum, short targetMaximum)
        {
            return (short)(((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        public static double Map(this int value, int sourceMinimum, int sourceMaximum, double targetMinimum, double targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static float Map(this int value, int sourceMinimum, int sourceMaximum, float targetMinimum, float targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static Half Map(this int value, int sourceMinimum, int sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            return (Half)Map(value, sourceMinimum, sourceMaximum, (double)targetMinimum, (double)targetMaximum);
        }
        public static long Map(this int value, int sourceMinimum, int sourceMaximum, long targetMinimum, long targetMaximum)
        {
            // value - sourceMinimum is computed in int, and it is widened only when multiplied by
            // the long target width.
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        /// <summary>
        /// The operands widen to long, so the product of the two differences is formed in 64 bits
        /// rather than 32. The truncated quotient plus targetMinimum is then narrowed to int.
        /// </summary>
        public static int Map(this int value, int sourceMinimum, int sourceMaximum, int targetMinimum, int targetMaximum)
        {
            return (int)((((long)value - sourceMinimum) * ((long)targetMaximum - targetMinimum) / ((long)sourceMaximum - sourceMinimum)) + targetMinimum);
        }
        public static short Map(this int value, int sourceMinimum, int sourceMaximum, short targetMinimum, short targetMaximum)
        {
            // value and sourceMaximum widen to long, and the short target width is computed as an
            // int that is promoted to long for the product.
            return (short)((((long)value - sourceMinimum) * (targetMaximum - targetMinimum) / ((long)sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        public static double Map(this short value, short sourceMinimum, short sourceMaximum, double targetMinimum, double targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static float Map(this short value, short sourceMinimum, short sourceMaximum, float targetMinimum, float targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static Half Map(this short value, short sourceMinimum, short sourceMaximum, Half targetMinimum, Half targetMaximum)
        {
            return (Half)Map(value, sourceMinimum, sourceMaximum, (double)targetMinimum, (double)targetMaximum);
        }
        public static long Map(this short value, short sourceMinimum, short sourceMaximum, long targetMinimum, long targetMaximum)
        {
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static int Map(this short value, short sourceMinimum, short sourceMaximum, int targetMinimum, int targetMaximum)
        {
            // The short operands promote to int, so the arithmetic and the truncating division are
            // done in int.
            return ((value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum;
        }
        public static short Map(this short value, short sourceMinimum, short sourceMaximum, short targetMinimum, short targetMaximum)
        {
            // The difference is cast to long before the multiply, and the int-promoted target and
            // source widths join the long arithmetic.
            return (short)(((long)(value - sourceMinimum) * (targetMaximum - targetMinimum) / (sourceMaximum - sourceMinimum)) + targetMinimum);
        }

        /// <summary>
        /// Uses the same formula as Map(long, long, long, double, double).
        /// </summary>
        [Obsolete("Use Map() instead.")]
        public static double MapToDouble(this long value, long srcMin, long srcMax, double targetMinimum, double targetMaximum)
        {
            return ((value - srcMin) * (targetMaximum - targetMinimum) / (srcMax - srcMin)) + targetMinimum;
        }

        [Obsolete("Use Map() instead.")]
        public static float MapToFloat(this long value, long srcMin, long srcMax, float targetMinimum, float targetMaximum)
        {
            return ((value - srcMin) * (targetMaximum - targetMinimum) / (srcMax - srcMin)) + targetMinimum;
        }

        /// <summary>
        /// Unlike Map(double, ..., long), the cast truncates toward zero instead of rounding, so a
        /// scaled 1.7 becomes 1 where Map gives 2.
        /// </summary>
        [Obsolete("Use Map() instead.")]
        public static long MapToLong(this double value, double srcMin, double srcMax, long targetMinimum, long targetMaximum)
        {
            return (long)(((value - srcMin) * (targetMaximum - targetMinimum) / (srcMax - srcMin)) + targetMinimum);
        }

        [Obsolete("Use Map() instead.")]
        public static float MapToFloat(this double value, double srcMin, double srcMax, float targetMinimum, float targetMaximum)
        {
            return (float)(((value - srcMin) * (targetMaximum - targetMinimum) / (srcMax - srcMin)) + targetMinimum);
        }
    }
}
