using System;

using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    /// <summary>
    /// Contains all flags of the filter register
    /// </summary>
    public class FilterRegister
    {
        public const ushort SF_MAX = 2048;
        public const byte DELAY_MAX = 0xF;
        private byte _DL;
        private ushort _SF;

        public double CLK_IN { get; set; } = 4.9152E6;

        public byte[] GetBytes()
        {
            byte[] adc = new byte[3];
            adc[0] = DL;
            if (CHP)
                adc[0] += 0x10;
            if (AC)
                adc[0] += 0x20;
            adc[1] = BitConverter.GetBytes(SF << 4)[0];
            if (FAST)
                adc[1]++;
            if (SKIP)
                adc[1] += 0x2;
            adc[2] = BitConverter.GetBytes(SF << 4)[1];
            return adc;
        }

        /// <summary>
        /// Computes the sample frequency given the values set by the other register values. 
        /// </summary>
        /// <returns>The sample frequency.</returns>
        public double GetSampleRate()
        {
            double sampleFrequency;
            if (CHP)
                sampleFrequency = CLK_IN / 16.0 / (3 * SF);
            else
                sampleFrequency = CLK_IN / 16.0 / SF;
            return sampleFrequency;
        }

        public ushort CalculateValidMinimumInput()
        {
            int validInput;
            if (SKIP)
                validInput = 20;
            else
                validInput = 75;

            int chpFactor;
            if (CHP)
                chpFactor = 1;
            else
                chpFactor = 2;
            return (ushort)(validInput * chpFactor);
        }

        /// <summary>
        ///  Gets the DL. Contains the Delay bits
        /// </summary>
        public byte DL
        {
            get => _DL;
            set => _DL = Math.Min(value, DELAY_MAX);
        }
        /// <summary>
        /// Chop enable. <c>True</c> if chop is enabled allowing for further cancellation of internal offset and error within the ADC
        /// </summary>
        public bool CHP { get; set; }
        /// <summary>
        /// AC enable. <c>True</c> if the ADC is configured to allow rejection of lowers harmonics while retaining liner phase response.
        /// </summary>
        public bool AC { get; set; }
        /// <summary>
        /// FAST enable. <c>True</c> if fast settling filter is chosen. This halves the SF with retained filter shape. Very usable option
        /// to increase the output datarate of the device.
        /// </summary>
        public bool FAST { get; set; }
        /// <summary>
        /// SKIP enable. <c>True</c> if enabled for a more rapid update of the ADC filter on scan changes.
        /// </summary>
        public bool SKIP { get; set; }

        /// <summary>
        ///  Gets the Sample Factor. This value is a function of the required output/filter update rate divided by <see cref="CLK_IN"/> and so on.
        /// </summary>
        public ushort SF
        {
            get => _SF;
            set
            {
                if (value > SF_MAX)
                    _SF = SF_MAX;
                else if (value < CalculateValidMinimumInput())
                    _SF = CalculateValidMinimumInput();
                else
                    _SF = value;
            }
        }
        public override string ToString() => $"DL:{DL}, CHP:{CHP}, AC:{AC}, FAST:{FAST}, SKIP:{SKIP}, SF:{SF}, Sample frequency:{GetSampleRate()}";

        public static FilterRegister Create(byte[] input)
            => new FilterRegister { SKIP = ((input[1] >> 1 & 1) == 1), FAST = ((input[1] & 1) == 1), AC = ((input[0] >> 5 & 1) == 1), CHP = ((input[0] >> 4 & 1) == 1), DL = (byte)(input[0] & 0xF), SF = (ushort)(BitConverter.ToUInt16(input, 1) >> 4) };
    }
}
