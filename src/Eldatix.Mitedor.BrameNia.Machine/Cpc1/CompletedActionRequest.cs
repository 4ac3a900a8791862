/*
 * An IActionRequest that is already finished: type, value, status and result are fixed at
 * construction, and every Wait and WaitAsync overload returns immediately.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;
public class CompletedActionRequest : IActionRequest
{
    public CompletedActionRequest(int actionType, int actionValue, ActionRequestStatus status, ActionRequestResult result)
    {
        this.ActionType = actionType;
        this.ActionValue = actionValue;
        this.Status = status;
        this.Result = result;
    }
    public int ActionType { get; }

    public int ActionValue { get; }

    public ActionRequestStatus Status { get; }

    public ActionRequestResult Result { get; }

    public void Wait()
    {
    }

    /// <summary>
    /// Nothing to wait for, so the token is ignored.
    /// </summary>
    public void Wait(CancellationToken cancellationToken)
    {
    }

    public Task WaitAsync()
    {
        return Task.CompletedTask;
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
