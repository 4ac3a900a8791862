/*
 * Enumerates the setup, pass and finish stages of progress.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public enum NPassProgressState
    {
        Setup,
        Pass,
        Finish
    }
}
