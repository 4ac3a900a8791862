/*
 * Turns action values polled from one machine channel into ActionRequest objects and drives each
 * one through a request-then-reset handshake. UpdateActionChannel reacts only when the action type
 * changes. A non-Void type while idle creates the running request and starts
 * HandleIncomingActionAsync on the thread pool, and a Void type releases the reset event that the
 * handler awaits. With acknowledgement enabled, the handler writes codes back through the
 * acknowledge delegate and clears them after the reset; without it, the request is completed from
 * the event outcome alone. The running-request fields are shared between the polling caller and
 * the background handler.
 */
using Nito.AsyncEx;
using static System.Convert;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;
public class FromMachineActionChannel : MachineActionChannel
{
    /// <summary>
    /// Written back when the handler leaves the action type unsupported or reports its value out of
    /// range; a supported type is acknowledged with the action type itself.
    /// </summary>
    private const int ActionTypeUnsupportedAcknowledgement = 0x60000001;
    private const int ActionValueOutOfRangeAcknowledgement = 0x60000002;

    private readonly WriteAcknowledgeChannelDelegate writeAcknowledgeChannel;
    private readonly RaiseActionReceivedAsyncDelegate raiseActionReceivedAsync;
    /// <summary>
    /// True from the start of a request until the handler finishes (acknowledged path) or has
    /// launched its background task (unacknowledged path); while true, a new non-Void type starts
    /// nothing.
    /// </summary>
    private bool isPerformingAction = false;
    private int runningActionType;
    private int runningActionValue;
    private ActionRequest? runningActionRequest;
    /// <summary>
    /// Reset when a request starts and set when the machine writes Void, so the handler's wait ends
    /// at the machine's reset.
    /// </summary>
    private readonly AsyncManualResetEvent resetEvent = new();
    private readonly object actionChannelLock = new();

    public FromMachineActionChannel(int channelIndex, RaiseActionReceivedAsyncDelegate raiseActionReceivedAsyncDelegate, WriteAcknowledgeChannelDelegate writeAcknowledgeChannelDelegate) : base(channelIndex, true)
    {
        this.raiseActionReceivedAsync = raiseActionReceivedAsyncDelegate ?? throw new ArgumentNullException(nameof(raiseActionReceivedAsyncDelegate));
        this.writeAcknowledgeChannel = writeAcknowledgeChannelDelegate ?? throw new ArgumentNullException(nameof(writeAcknowledgeChannelDelegate));
    }

    /// <summary>
    /// Without an acknowledge writer, writeAcknowledgeChannel stays null; in this class
    /// SetAcknowledgement is only reached behind IsAcknowledgementEnabled checks.
    /// </summary>
    public FromMachineActionChannel(int channelIndex, RaiseActionReceivedAsyncDelegate raiseActionReceivedAsyncDelegate) : base(channelIndex, false)
    {
        this.raiseActionReceivedAsync = raiseActionReceivedAsyncDelegate ?? throw new ArgumentNullException(nameof(raiseActionReceivedAsyncDelegate));
    }

    private async Task HandleIncomingActionAsync(Task waitForReset)
    {
        ActionReceivedEventArgs actionReceivedEventArgs;
        if (IsAcknowledgementEnabled)
        {
            actionReceivedEventArgs = new ActionReceivedEventArgs(ChannelIndex, runningActionRequest!, ReportActionValueOutOfRange, ReportSupportedActionType);
            await raiseActionReceivedAsync(actionReceivedEventArgs);
            // The event handler marked the type neither supported nor out of range, so the request
            // is recorded as unsupported and the unsupported code is written.
            if (!actionReceivedEventArgs.IsActionTypeSupported && !actionReceivedEventArgs.IsActionValueOutOfRange)
            {
                runningActionRequest!.Result = ActionRequestResult.ActionTypeUnsupported;
                SetAcknowledgement(ActionTypeUnsupportedAcknowledgement);
            }

            await waitForReset;
            // After the machine's reset the acknowledgement goes back to None, which also lets the
            // report callbacks write again for the next request.
            SetAcknowledgement(ToInt32(ActionRequestHandling.None));
            // A request canceled through Reset keeps its Canceled status and its result, but
            // ActionRequestCompleted is still set so that waiters are released.
            if (runningActionRequest!.Status != ActionRequestStatus.Canceled)
            {
                if (runningActionRequest!.Result == ActionRequestResult.NotSet) runningActionRequest!.Result = ActionRequestResult.Success;
                runningActionRequest!.Status = ActionRequestStatus.Completed;
            }

            runningActionRequest!.ActionRequestCompleted.Set();
        }
        else
        {
            // Captured locally because runningActionRequest is cleared right after the task is
            // launched; on this path isPerformingAction is cleared then too, so the next request
            // can start before this one completes.
            var asyncRelayRequest = runningActionRequest!;
            actionReceivedEventArgs = new ActionReceivedEventArgs(ChannelIndex, asyncRelayRequest);
            _ = Task.Run(async () =>
            {
                await raiseActionReceivedAsync(actionReceivedEventArgs);
                // Out of range takes precedence over unsupported, and only a supported, in-range
                // action counts as Success.
                if (actionReceivedEventArgs.IsActionValueOutOfRange)
                {
                    asyncRelayRequest.Result = ActionRequestResult.ActionValueOutOfRange;
                }
                else if (!actionReceivedEventArgs.IsActionTypeSupported)
                {
                    asyncRelayRequest.Result = ActionRequestResult.ActionTypeUnsupported;
                }
                else
                {
                    asyncRelayRequest.Result = ActionRequestResult.Success;
                }

                await waitForReset;
                asyncRelayRequest.Status = ActionRequestStatus.Completed;
                asyncRelayRequest.ActionRequestCompleted.Set();
            });
        }

        runningActionRequest = null;
        this.isPerformingAction = false;
    }

    private void SetAcknowledgement(int value)
    {
        this.CurrentAcknowledgement = value;
        this.writeAcknowledgeChannel(ChannelIndex, value);
    }

    private void ReportActionValueOutOfRange()
    {
        // Only the first report per request writes: once the acknowledgement is no longer None,
        // later reports are ignored until the reset clears it.
        if (IsAcknowledgementEnabled && CurrentAcknowledgement == ToInt32(ActionRequestHandling.None))
        {
            if (runningActionRequest != null) runningActionRequest.Result = ActionRequestResult.ActionValueOutOfRange;
            SetAcknowledgement(ActionValueOutOfRangeAcknowledgement);
        }
    }

    private void ReportSupportedActionType()
    {
        if (IsAcknowledgementEnabled && CurrentAcknowledgement == ToInt32(ActionRequestHandling.None))
        {
            // A supported type is acknowledged by echoing its own action type, so type 5 is
            // acknowledged with 5.
            SetAcknowledgement(runningActionType);
        }
    }

    public void UpdateActionChannel(int actionType, int actionValue)
    {
        lock (actionChannelLock)
        {
            // Only a change of action type matters; the same type with a new value is ignored, and
            // CurrentActionValue keeps the old value.
            if (actionType != CurrentActionType)
            {
                CurrentActionType = actionType;
                CurrentActionValue = actionValue;
                if (actionType == ToInt32(Actions.Void))
                {
                    if (runningActionRequest != null && runningActionRequest.Status == ActionRequestStatus.RequestSent)
                    {
                        runningActionRequest.Status = ActionRequestStatus.ResetSent;
                    }

                    resetEvent.Set();
                }
                else
                {
                    if (!isPerformingAction)
                    {
                        this.isPerformingAction = true;
                        runningActionType = actionType;
                        runningActionValue = actionValue;
                        runningActionRequest = new ActionRequest(runningActionType, runningActionValue)
                        {
                            Status = ActionRequestStatus.RequestSent
                        };

                        // Reset before taking WaitAsync, otherwise the event still set by the
                        // previous Void would let the new handler pass its wait at once.
                        resetEvent.Reset();

                        var waitForReset = resetEvent.WaitAsync();

                        _ = Task.Run(() => HandleIncomingActionAsync(waitForReset));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks the running request, if any, as canceled; the acknowledged handler then leaves its
    /// status alone but still signals completion after the reset.
    /// </summary>
    public override void Reset()
    {
        if (runningActionRequest != null)
        {
            runningActionRequest.Status = ActionRequestStatus.Canceled;
        }
    }
}
