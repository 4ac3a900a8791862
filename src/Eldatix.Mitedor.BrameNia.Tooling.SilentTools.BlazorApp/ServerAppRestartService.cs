using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// A server does not restart itself for a client (the window's AppRestartService starts the program again).
    /// </summary>
    public class ServerAppRestartService : IAppRestartService
    {
        public bool CanRestart => false;

        public void Restart()
        {
        }
    }
}
