/*
 * A pending action request that callers can block on or await. Waiters are released only when the
 * internal manual-reset ActionRequestCompleted event, created unset here, is set; it then stays
 * set, so later Wait or WaitAsync calls return at once.
 */
using Nito.AsyncEx;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;
public class ActionRequest : IActionRequest
{
    public ActionRequest(int actionType, int actionValue)
    {
        this.ActionType = actionType;
        this.ActionValue = actionValue;
        this.ActionRequestCompleted = new AsyncManualResetEvent();
    }
    public int ActionType { get; }

    public int ActionValue { get; }

    public ActionRequestStatus Status { get; internal set; }

    public ActionRequestResult Result { get; set; }

    internal AsyncManualResetEvent ActionRequestCompleted { get; }

    public Task WaitAsync()
    {
        return ActionRequestCompleted.WaitAsync();
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        return ActionRequestCompleted.WaitAsync(cancellationToken);
    }

    public void Wait()
    {
        ActionRequestCompleted.Wait();
    }

    /// <summary>
    /// Cancellation ends only this wait by throwing OperationCanceledException; the request and its
    /// Status are untouched.
    /// </summary>
    public void Wait(CancellationToken cancellationToken)
    {
        ActionRequestCompleted.Wait(cancellationToken);
    }
}
