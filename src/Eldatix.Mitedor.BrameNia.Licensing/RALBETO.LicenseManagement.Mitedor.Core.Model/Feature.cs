/*
 * Holds one feature name, listed under Product.Features.
 */
namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class Feature
	{
		public string FeatureName { get; set; }
	}
}
