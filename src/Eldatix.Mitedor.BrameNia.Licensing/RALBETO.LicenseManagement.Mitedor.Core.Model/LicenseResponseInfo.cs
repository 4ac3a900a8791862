/*
 * Holds a license check result: capability data, an integer status code and message, plus a
 * timestamp.
 */
using System;

namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class LicenseResponseInfo
	{
		public Capability Capability { get; set; }
		public int StatusCode { get; set; }
		public string StatusMessage { get; set; }
		public DateTime CurrentDateTime { get; set; }
	}
}
