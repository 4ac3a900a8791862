/*
 * Hours is the only member and equals 1, so a default zero matches no named member.
 */
namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public enum UnitOfMeasureEnum
	{
		Hours = 1
	}
}
