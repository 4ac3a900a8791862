/*
 * Contract exposing session settings, an initialization task and asynchronous saving.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    public interface ISessionService
    {
        Task SaveAsync();

        Task Initialization { get; }
        SessionSettings SessionSettings { get; }
    }
}
