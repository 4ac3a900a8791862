/*
 * Carries a port's GUID lookup result: an error code, the port number, and the GUID with its
 * string form.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.CustomResponses
{
    public class GuidFromPortResponse
    {
        public GuidFromPortErrorCode ResultErrorCode { get; set; }
        public byte PortNumber { get; set; }
        public Guid GuidResult { get; set; }
        public string GuidResultString
        {
            get { return GuidResult.ToString(); }
        }

    }
}
