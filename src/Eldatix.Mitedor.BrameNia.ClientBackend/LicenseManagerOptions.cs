using System.Text.Json.Serialization;
using Duende.IdentityModel.Jwk;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// Contains the license manager options.
    /// </summary>
    public class LicenseManagerOptions
    {
        /// <summary>
        /// Configuration section.
        /// </summary>
        public const string LicenseManager = "LicenseManager";

        /// <summary>
        /// Gets or sets the API base address.
        /// </summary>
        public string? ApiBaseAddress { get; set; }

        /// <summary>
        /// Gets or sets the client key.
        /// </summary>
        public string? ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the public key.
        /// </summary>
        public JsonWebKey? PublicKey { get; set; }
    }
}
