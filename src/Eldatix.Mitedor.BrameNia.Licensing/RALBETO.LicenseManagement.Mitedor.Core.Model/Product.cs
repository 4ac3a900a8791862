/*
 * A licensed product with its features; the expiration date stays an unparsed string.
 */
using System.Collections.Generic;

namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class Product
	{
		public string ProductId { get; set; }
		public string Description { get; set; }
		public List<Feature> Features { get; set; }
		public string ExpirationDate { get; set; }
	}
}
