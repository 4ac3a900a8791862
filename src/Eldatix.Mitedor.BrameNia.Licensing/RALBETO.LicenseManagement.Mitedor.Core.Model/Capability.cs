/*
 * Data shape for a license's capabilities: identifiers, integer grace and ping settings, a
 * payment-plan flag and the licensed products.
 */
using System.Collections.Generic;

namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class Capability
	{
		public string SerialNumber { get; set; }
		public string LicenseId { get; set; }
		public int GracePeriod { get; set; }
		public int OnlinePingFrequency { get; set; }
		public bool StandardPaymentPlan { get; set; }
		public List<Product> Products { get; set; }
	}
}
