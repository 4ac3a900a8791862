/*
 * Enumerates start, center and end alignment positions.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public enum Alignment
    {
        Start,
        Center,
        End
    }
}
