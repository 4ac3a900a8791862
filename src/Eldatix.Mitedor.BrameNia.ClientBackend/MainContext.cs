using System.Reactive.Concurrency;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// The context in which the backend hands state changes on to the user interface. A Blazor Server app renders
/// each circuit on its own context, so the changes are observed on the default scheduler.
/// </summary>
public static class MainContext
{
    public static IScheduler RxScheduler { get; } = Scheduler.Default;
}
