/*
 * License data in which every field is nullable. It is the signed content checked by the V3
 * VerifySignature overload and carries serial, status, type, validity window, ping frequency,
 * server time and features.
 */
using RALBETO.LicenseManagement.Mitedor.Core.Model;

namespace Eldatix.Mitedor.BrameNia.Licensing.V3
{
    public class LicenseResponse
    {
        public string? SerialNumber { get; set; }
        public string? LicenseStatus { get; set; }
        public string? LicenseType { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public int? OnlinePingFrequency { get; set; }
        public DateTime? CurrentDateTime { get; set; }
        public List<LicenseFeature>? LicenseFeatures { get; set; }
    }
}
