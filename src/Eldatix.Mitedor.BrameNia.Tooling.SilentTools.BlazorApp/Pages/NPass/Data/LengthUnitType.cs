/*
 * Enumerates metric and imperial length unit systems.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public enum LengthUnitType
    {
        metric,
        imperial
    }
}
