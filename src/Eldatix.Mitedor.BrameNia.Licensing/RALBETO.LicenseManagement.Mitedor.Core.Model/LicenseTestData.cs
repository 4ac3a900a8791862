/*
 * Groups serial number, license id and user id as test input.
 */
namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public class LicenseTestData
	{
		public string SerialNumber { get; set; }
		public string LicenseId { get; set; }
		public string UserId { get; set; }
	}
}
