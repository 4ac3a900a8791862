/*
 * Pairs a LengthUnitType value with a unit text that starts as an empty string.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassUnits
    {
        public LengthUnitType UnitType{ get; set; }
        public string UnitString{ get; set; } = string.Empty;

        public NPassUnits()
        {
        }
    }
}
