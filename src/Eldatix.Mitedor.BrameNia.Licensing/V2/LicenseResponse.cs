/*
 * Status of a license query, together with the server or cached license data, if any.
 */
using RALBETO.LicenseManagement.Mitedor.Core.Model;
namespace Eldatix.Mitedor.BrameNia.Licensing.V2
{
    public class LicenseResponse
    {
        public LicenseResponseStatus Status { get; set; }
        public LicenseResponseInfo? Info { get; set; }
    }
}
