namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    /// <summary>
    /// Contains all flags of the mode register of the AD7730
    /// </summary>
    public class ModeRegister
    {
        /// <summary>
        /// MD. Other name of <see cref="OperatingMode"/> enum.
        /// </summary>
        public OperatingMode MD { get; set; }

        /// <summary>
        /// BU. <c>True</c> if buffered mode is enabled. This allows for connecting the ADC to higher impedance sources while maintaining
        /// accurate conversion ability.
        /// </summary>
        public bool BU { get; set; }

        public bool DEN { get; set; }

        /// <summary>
        /// D0. D0 level above which the conversion is terminated in Background calibration mode (and new calibration started).
        /// </summary>
        public bool D0 { get; set; }

        /// <summary>
        /// D1. If set this adds 1 result word to counter of 16 word and termination of conversion and calibration in Background calibration mode.
        /// </summary>
        public bool D1 { get; set; }

        /// <summary>
        /// WL. Word length result is output. <c>True</c> for 24 bit mode or <c>False</c> for 16 bit mode.
        /// </summary>
        public bool WL { get; set; }

        /// <summary>
        /// HIREF. <c>True</c> enables divide referred mode.
        /// In divide by two mode the ADC samples half the applied reference voltage that reduces the effective input range by 2.
        /// </summary>
        public bool HIREF { get; set; }

        /// <summary>
        /// RN. Other name of <see cref="InputRange"/> enum.
        /// </summary>
        public InputRange RN { get; set; }

        /// <summary>
        /// CLKDIS. <c>True</c> if enable master clock disable function on completion of current conversion. This allows for reduced
        /// power consumption but requires some initialization before resuming.
        /// </summary>
        public bool CLKDIS { get; set; }

        /// <summary>
        /// BO. <c>True</c> if burn out is enabled. This value injects current sinks/source of approximately threshold of 10% of full scale setting
        /// of the ADC that allows for simple fault detection of the burn out detection loop.
        /// </summary>
        public bool BO { get; set; }

        /// <summary>
        /// CH0. <c>True</c> if enable channel 0. If neither <see cref="CH0"/> or <see cref="CH1"/> is set the ADC will not be chosen in 
        /// <see cref="AdSystemController.StartScanSequence"/> operation. Channel 0 is associated with input signals on <c>AIN x</c>
        /// </summary>
        public bool CH0 { get; set; }

        /// <summary>
        /// CH1. <c>True</c> if enable channel 1. If neither <see cref="CH0"/> or <see cref="CH1"/> is set the ADC will not be chosen in
        /// <see cref="AdSystemController.StartScanSequence"/> operation. Channel 1 is associated with input signals on <c>AIN x</c>
        /// </summary>
        public bool CH1 { get; set; }

        public byte[] GetBytes()
        {
            byte[] adc = [0, 0];
            if (CH0)
                adc[0] = 0x1;
            if (CH1)
                adc[0] += 0x2;
            if (BO)
                adc[0] += 0x4;
            if (CLKDIS)
                adc[0] += 0x8;
            adc[0] += (byte)((byte)RN << 4);
            if (HIREF)
                adc[0] += 0x80;
            if (WL)
                adc[1] = 0x1;
            if (D0)
                adc[1] += 0x2;
            if (D1)
                adc[1] += 0x4;
            if (DEN)
                adc[1] += 0x8;
            if (BU)
                adc[1] += 0x10;
            adc[1] += (byte)((byte)MD << 5);
            return adc;
        }
        public override string ToString() => $"MD:{MD}, BU:{BU}, DEN:{DEN}, D0:{D0}, D1:{D1}, WL:{WL}, HIREF:{HIREF}, RN:{RN}, CLKDIS:{CLKDIS}, BO:{BO}, CH0:{CH0}, CH1:{CH1}";

        public static ModeRegister Create(byte[] input)
            => new ModeRegister
            {
                HIREF = ((input[0] >> 7 & 1) != 0),
                RN = (InputRange)(input[0] >> 4 & 0x3),
                CLKDIS = ((input[0] >> 3 & 1) != 0),
                BO = ((input[0] >> 2 & 1) != 0),
                CH1 = ((input[0] >> 1 & 1) != 0),
                CH0 = ((input[0] & 1) != 0),
                MD = (OperatingMode)(input[1] >> 5),
                BU = ((input[1] >> 4 & 1) != 0),
                DEN = ((input[1] >> 3 & 1) != 0),
                D1 = ((input[1] >> 2 & 1) != 0),
                D0 = ((input[1] >> 1 & 1) != 0),
                WL = ((input[1] & 1) != 0)
            };
    }
}
