namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// A pending license activation request.
    /// </summary>
    public class LicenseActivationRequest
    {
        /// <summary>
        /// Gets or sets the id of the request.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the request.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the request.
        /// </summary>
        public string? SerialNumber { get; set; }
    }
}
