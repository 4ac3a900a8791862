/*
 * Records usage of a feature, keeping the value, unit and start and end times as unparsed strings.
 */
namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class CollectedUsage
	{
		public string FeatureName { get; set; }
		public string UsageValue { get; set; }
		public string UnitOfMeasure { get; set; }
		public string StartDateTime { get; set; }
		public string EndDateTime { get; set; }
	}

	/// <summary>
	/// Repeats every CollectedUsage field rather than inheriting, adding serial number and product
	/// id, so field changes must be made twice.
	/// </summary>
	public class CollectedUsageTestData
	{
		public string SerialNumber { get; set; }
		public string ProductId { get; set; }
		public string FeatureName { get; set; }
		public string UsageValue { get; set; }
		public string UnitOfMeasure { get; set; }
		public string StartDateTime { get; set; }
		public string EndDateTime { get; set; }
	}
}
