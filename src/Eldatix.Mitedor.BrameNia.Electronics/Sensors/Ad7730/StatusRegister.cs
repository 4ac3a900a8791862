namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    /// <summary>
    /// Contains all flags of the status register of the AD7730
    /// </summary>
    public class StatusRegister
    {
        /// <summary>
        /// Ready flag. <c>True</c> if new computation done and use of output register has not been started.
        /// </summary>
        public bool RDY { get; set; }
        /// <summary>
        /// Steady flag. <c>True</c> if the ADC has senn valid output data since start of operation. When starting conversion
        /// this value will be set to <c>False</c> and set to <c>True</c> when the first valid filtered value is available in the output
        /// register. Value is cleared by the internal logic when the ADC is disabled.
        /// </summary>
        public bool STDY { get; set; }
        /// <summary>
        /// Standby flag. <c>True</c> If the ADC is in Standby mode.
        /// </summary>
        public bool STBY { get; set; }
        /// <summary>
        /// No reference flag. <c>True</c> if no reference voltage is present. Note that if value
        /// is True when the conversion is to be started then there is a need to reinitialize the configuration. A conversion must not be
        /// done if there is no reference present or before the reference has been ramped able to sustain.
        /// </summary>
        public bool NOREF { get; set; }

        public byte[] GetBytes()
        {
            byte[] output = [0];
            if (RDY)
                output[0] = 0b0001;
            if (STDY)
                output[0] += 0b0010;
            if (STBY)
                output[0] += 0b0100;
            if (NOREF)
                output[0] += 0b1000;
            return output;
        }

        public static StatusRegister Create(byte[] input)
        {
            var statusRegister = new StatusRegister();
            statusRegister.RDY = input[0] >= 0b10000000;
            if (statusRegister.RDY)
                input[0] -= 0b10000000;
            statusRegister.STDY = input[0] >= 0b1000000;
            if (statusRegister.STDY)
                input[0] -= 0b1000000;
            statusRegister.STBY = input[0] >= 0b100000;
            if (statusRegister.STBY)
                input[0] -= 0b100000;
            statusRegister.NOREF = input[0] >= 0b10000;
            if (statusRegister.NOREF)
                input[0] -= 0b10000;

            return statusRegister;
        }
        public override string ToString() => $"Ready:{RDY}, Steady:{STDY}, Standby:{STBY}, No reference:{NOREF}";
    }
}
