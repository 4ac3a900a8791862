namespace TORRELIO.Abcc.Host.application
{
    /// <summary>
    /// Defines the reset types that the application can use. The start-up value of
    /// the reset type will determine how the module will start after a power-up.
    /// </summary>
    public enum ResetType
    {
        /// <summary>
        /// The Host Application will start with Power On Reset, this
        /// operation will reset the application and fieldbus networks.
        /// </summary>
        PowerOnReset = 0,

        /// <summary>
        /// The Host Application will start with Factory Default Reset.
        /// Set all values to default and start the Host Application with Power
        /// On Reset.
        /// </summary>
        FactoryDefaultReset = 1,

        /// <summary>
        /// The Host Application will start with a Reset Type of Power On and
        /// Factory Default. Set all values to default and start the Host
        /// Application with Power On Reset.
        /// </summary>
        PowerOnAndFactoryDefaultReset = 2
    }
}
