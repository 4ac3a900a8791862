namespace Eldatix.Mitedor.BrameNia.Licensing
{
    public enum ImportResult
    {
        Success,

        /// <summary>
        /// The signature of the license request failed to verify correctly.
        /// </summary>
        InvalidSignature,

        /// <summary>
        /// The system clock is out of sync.
        /// </summary>
        SystemClockOutOfSync,

        /// <summary>
        /// The license contains a serial number that differs from the current one.
        /// </summary>
        WrongSerialNumber,

        /// <summary>
        /// The format of the license does not have the correct number of lines.
        /// </summary>
        InvalidFileFormat
    }
}
