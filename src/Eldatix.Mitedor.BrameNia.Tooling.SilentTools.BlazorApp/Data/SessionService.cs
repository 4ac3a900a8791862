/*
 * Loads session settings once from the settings manager at construction and writes the same
 * instance back on request; initialization and saving both finish synchronously, so their tasks
 * are already complete.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    public class SessionService : ISessionService
    {
        private readonly ISettingsManager _settingsManager;

        public SessionService(ISettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
            // Callers change this instance in place and then call SaveAsync to persist it.
            SessionSettings = _settingsManager.GetSettings<SessionSettings>();
            Initialization = Task.CompletedTask;
        }

        public Task Initialization { get; private set; }
        public SessionSettings SessionSettings { get; private set; }

        public Task SaveAsync()
        {
            _settingsManager.SaveSettings(SessionSettings);
            return Task.CompletedTask;
        }
    }
}
