namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    public interface IAppRestartService
    {
        /// <summary>
        /// If you ask us to restart - we will!
        /// </summary>
        void Restart();
        bool CanRestart { get; }
    }
}
