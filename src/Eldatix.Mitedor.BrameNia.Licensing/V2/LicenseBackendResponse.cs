/*
 * Pairs the parsed server body, if any, with the state GetPhysicalItemCapabilities assigned to the
 * request.
 */
using RALBETO.LicenseManagement.Mitedor.Core.Model;

namespace Eldatix.Mitedor.BrameNia.Licensing.V2
{
    internal class LicenseBackendResponse
    {
        internal LicenseResponseInfo? LicenseResponse { get; set; }
        internal LicenseServerResponseState ServerResponseState { get; set; }
    }
}
