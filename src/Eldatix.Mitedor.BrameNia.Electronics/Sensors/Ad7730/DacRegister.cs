/*
 * Keeps a signed DAC selection value clamped to -31..31 and converts it to and from one register
 * byte.
 */
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    public class DacRegister
    {
        private sbyte _DacSelectionBits;

        public sbyte DacSelectionBits
        {
            get => _DacSelectionBits;
            set => _DacSelectionBits = Math.Min(Math.Max(value, (sbyte)-31), (sbyte)31);
        }

        /// <summary>
        /// The magnitude goes in the low five bits and the sign in 0x20, so -5 becomes 0x25.
        /// </summary>
        public byte[] GetBytes() => [(byte)((Math.Abs(DacSelectionBits) & 0x1F) | (DacSelectionBits < 0 ? 0x20 : 0))];

        public static DacRegister Create(byte[] input) => new DacRegister { DacSelectionBits = (sbyte)((input[0] & 0x20) != 0 ? -(input[0] & 0x1F) : (input[0] & 0x1F)) };
        public override string ToString() => $"{DacSelectionBits}";
    }
}
