/*
 * Holds one action request for a channel with its type, value, status and result, plus the task to
 * await for its reset, which is already completed when none is given.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc2;

public class Cpc2ActionRequest
{
    public Cpc2ActionRequest(int channel, int actionType, int actionValue, Task? waitForReset = null)
    {
        Channel = channel;
        ActionType = actionType;
        Value = actionValue;
        WaitForReset = waitForReset ?? Task.CompletedTask;
    }

    public int Channel { get; set; }

    public int ActionType { get; set; }

    public int Value { get; set; }

    public Cpc1.ActionRequestStatus Status { get; set; }

    public Cpc1.ActionRequestResult Result { get; set; }
    public Task WaitForReset { get; internal set; }
}
