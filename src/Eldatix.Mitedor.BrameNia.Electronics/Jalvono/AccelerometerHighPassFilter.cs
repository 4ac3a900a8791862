/*
 * Lists the high-pass filter choices for an accelerometer; every member except Off carries its
 * numeric setting as a Description string.
 */
using System.ComponentModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono
{
    public enum AccelerometerHighPassFilter
    {
        /// <summary>
        /// Values are implicit: Off is 0, c24_7 is 1, and so on up to c0_0238 at 6, so reordering
        /// members changes them.
        /// </summary>
        Off,

        [Description("24.7")]
        c24_7,

        [Description("6.2084")]
        c6_2084,

        [Description("1.5545")]
        c1_5545,

        [Description("0.3862")]
        c0_3862,

        [Description("0.0954")]
        c0_0954,

        [Description("0.0238")]
        c0_0238
    }
}
