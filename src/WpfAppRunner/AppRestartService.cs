/*
 * Reports that restart is unsupported, and Restart does nothing.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;

namespace WpfAppRunner
{
    public class AppRestartService : IAppRestartService
    {
        public bool CanRestart => false;

        public void Restart()
        {
        }
    }
}
