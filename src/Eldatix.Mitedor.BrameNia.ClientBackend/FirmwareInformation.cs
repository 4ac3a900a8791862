namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// Provides firmware information.
    /// </summary>
    public class FirmwareInformation
    {
        /// <summary>
        /// Gets or sets the id of the firmware.
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// Gets or sets the version of the firmware.
        /// </summary>
        public string? Version { get; set; }
    }
}
