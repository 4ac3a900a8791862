/*
 * Enumerates whether the server is running or not.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public enum ServerStatus
    {
        NotRunning,
        Running
    }
}
