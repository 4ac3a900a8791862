/*
 * Plays queued action requests to the machine one at a time as a set-then-clear handshake through
 * the write delegate: write type and value, wait, write zeros, wait again. With acknowledgement
 * enabled, the waits end when UpdateAcknowledgement sees the machine echo the action type or an
 * error code, and then zero; otherwise fixed hold and reset delays are used. A single background
 * handler reads the bounded queue. Reset completes the current queue, cancels the handler's token
 * so pending requests end as Canceled, clears the output and starts a fresh handler on a new
 * queue.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Nito.AsyncEx;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class ToMachineActionChannel : MachineActionChannel
{
    /// <summary>
    /// Up to 1000 requests wait here; with FullMode Wait, enqueuing waits asynchronously when the
    /// queue is full. Reset replaces the instance.
    /// </summary>
    private Channel<ActionRequest> actionQueue = Channel.CreateBounded<ActionRequest>(new BoundedChannelOptions(1000)
    {
        SingleWriter = true,
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    
    /// <summary>
    /// Set when a handler's read loop finishes after its queue is completed.
    /// </summary>
    private AsyncManualResetEvent queueCompleted = new AsyncManualResetEvent();
    private readonly WriteActionChannelDelegate writeActionChannel;
    
    /// <summary>
    /// Created only by the acknowledged constructor; the unacknowledged path leaves them null,
    /// hence the null-conditional Reset calls.
    /// </summary>
    private AsyncManualResetEvent acknowledgementEvent;
    private AsyncManualResetEvent resetEvent;
    /// <summary>
    /// Milliseconds passed to Task.Delay when acknowledgement is disabled.
    /// </summary>
    private readonly int actionHoldTime;
    private readonly int actionResetTime;
    private bool isPerformingAction = false;
    
    /// <summary>
    /// Source of the running handler's token. Each StartActionQueueHandler replaces it under
    /// handlerLock, so a canceled handler can tell whether it is still current.
    /// </summary>
    private CancellationTokenSource resetTokenSource;
    private readonly object handlerLock = new object();
   
    public ToMachineActionChannel(int channelIndex, WriteActionChannelDelegate writeActionChannelDelegate) : base(
        channelIndex, true)
    {
        writeActionChannel = writeActionChannelDelegate;
        acknowledgementEvent = new AsyncManualResetEvent();
        resetEvent = new AsyncManualResetEvent();
        StartActionQueueHandler();
    }

    public ToMachineActionChannel(int channelIndex, WriteActionChannelDelegate writeActionChannelDelegate, int actionHoldTime,
        int actionResetTime) : base(channelIndex, false)
    {
        writeActionChannel = writeActionChannelDelegate;
        this.actionHoldTime = actionHoldTime;
        this.actionResetTime = actionResetTime;
        StartActionQueueHandler();
    }

    private void StartActionQueueHandler()
    {
        var tokenSource = new CancellationTokenSource();
        lock (handlerLock)
        {
            resetTokenSource = tokenSource;
        }
        _ = Task.Run(() => HandleActionQueueAsync(tokenSource.Token));
    }
    
    /// <summary>
    /// Reads the queue instance that is current when the handler starts, with no cancellation.
    /// After Reset completes that queue, the loop drains what is left, and those requests see the
    /// canceled token and finish as Canceled.
    /// </summary>
    private async Task HandleActionQueueAsync(CancellationToken cancellationToken)
    {
        queueCompleted.Reset();
        await foreach(var actionRequest in actionQueue.Reader.ReadAllAsync(CancellationToken.None))
        {
            isPerformingAction = true;
            await HandleActionRequestAsync(actionRequest, cancellationToken);
            isPerformingAction = false;
        }
        queueCompleted.Set();
    }

    private async Task HandleActionRequestAsync(ActionRequest actionRequest, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            actionRequest.Status = ActionRequestStatus.Canceled;
            actionRequest.ActionRequestCompleted.Set();
            return;
        }
        
        // Cleared before the write so an acknowledgement left over from the previous action cannot
        // release this wait early. Example with type 5: writes (5, v), the machine reports 5,
        // writes (0, 0), the machine reports 0, and Result becomes Success.
        acknowledgementEvent?.Reset();
        UpdateActionChannel(actionRequest.ActionType, actionRequest.ActionValue);
        actionRequest.Status = ActionRequestStatus.RequestSent;
            
        try
        {
            if (IsAcknowledgementEnabled)
            {
                var actionAckValue = await WaitForAcknowledgementAsync(cancellationToken);
                // An error acknowledgement only sets Result; the channel is still cleared and
                // waited on before the request completes.
                if (actionAckValue == ActionConstants.ActionUnsupportedErrorAck)
                {
                    actionRequest.Result = ActionRequestResult.ActionTypeUnsupported;
                }
                else if (actionAckValue == ActionConstants.ActionValueOutOfRangeErrorAck)
                {
                    actionRequest.Result = ActionRequestResult.ActionValueOutOfRange;
                }
            }
            else
            {
                await Task.Delay(actionHoldTime, cancellationToken);
            }

            resetEvent?.Reset();
            UpdateActionChannel(0, 0);
            actionRequest.Status = ActionRequestStatus.ResetSent;
            
            if (IsAcknowledgementEnabled)
            {
                await WaitForResetAsync(cancellationToken);
            }
            else
            {
                await Task.Delay(actionResetTime, cancellationToken);
            }

            // Result stays an error value if one was recorded above.
            if (actionRequest.Result == ActionRequestResult.NotSet)
            {
                actionRequest.Result = ActionRequestResult.Success;
            }
            
            actionRequest.Status = ActionRequestStatus.Completed;
            actionRequest.ActionRequestCompleted.Set();
        }
        catch (OperationCanceledException)
        {
            lock (handlerLock)
            {
                // Only clear the channel if no newer handler has taken over
                if (resetTokenSource != null && resetTokenSource.Token == cancellationToken &&
                    (CurrentActionType != 0 || CurrentActionValue != 0))
                {
                    UpdateActionChannel(0, 0);
                }
            }
            actionRequest.Status = ActionRequestStatus.Canceled;
            actionRequest.ActionRequestCompleted.Set();
        }
    }

    /// <summary>
    /// Stores the values before calling the delegate, so CurrentActionType already holds the sent
    /// type when the acknowledgement arrives.
    /// </summary>
    private void UpdateActionChannel(int actionType, int actionValue)
    {
        CurrentActionType = actionType;
        CurrentActionValue = actionValue;
        writeActionChannel(ChannelIndex, CurrentActionType, CurrentActionValue);
    }

    private async Task<int> WaitForAcknowledgementAsync(CancellationToken cancellationToken)
    {
        await acknowledgementEvent.WaitAsync(cancellationToken);
        return CurrentAcknowledgement;
    }
    
    private Task WaitForResetAsync(CancellationToken cancellationToken)
    {
        return resetEvent.WaitAsync(cancellationToken);
    }

    private async Task ResetChannelAsync(BlockingCollection<ActionRequest> oldQueue)
    {
        await queueCompleted.WaitAsync();
        oldQueue.Dispose();
        resetTokenSource.Cancel();
        resetTokenSource.Dispose();
        resetTokenSource = null;
        StartActionQueueHandler();
    }
    
    public bool IsAvailable => actionQueue.Reader.Count == 0 && !isPerformingAction;
        
    /// <summary>
    /// Repeats of the current value are ignored, so an event is set only on change. 0 releases the
    /// reset wait; a value equal to the current action type, or either error code, releases the
    /// acknowledgement wait; any other value is only stored.
    /// </summary>
    public void UpdateAcknowledgement(int acknowledgement)
    {
        if (acknowledgement != CurrentAcknowledgement)
        {
            CurrentAcknowledgement = acknowledgement;

            if (CurrentAcknowledgement == 0)
            {
                resetEvent.Set();
            }
            else if (CurrentAcknowledgement == CurrentActionType)
            {
                acknowledgementEvent.Set();
            }
            else if (CurrentAcknowledgement == ActionConstants.ActionUnsupportedErrorAck)
            {
                acknowledgementEvent.Set();
            }
            else if (CurrentAcknowledgement == ActionConstants.ActionValueOutOfRangeErrorAck)
            {
                acknowledgementEvent.Set();
            }
        }
    }
       
    public async Task EnqueueActionItem(ActionRequest actionItem)
    {
        ArgumentNullException.ThrowIfNull(actionItem);
        await actionQueue.Writer.WriteAsync(actionItem);
    }

    /// <summary>
    /// Returns false only for null; otherwise it waits for space like EnqueueActionItem.
    /// </summary>
    public async Task<bool> TryEnqueueActionItem(ActionRequest actionItem)
    {
        if (actionItem == null)
        {
            return false;
        }
        
        await actionQueue.Writer.WriteAsync(actionItem);
        return true;
    }

    public override void Reset()
    {
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "ToMachineActionChannel reset");
        }
        
        // The new queue is installed before the old writer is completed, so requests enqueued from
        // now on go to the new handler. The channel is cleared at once when nonzero, without
        // waiting for the canceled handler.
        var oldQueue = actionQueue;
        actionQueue = Channel.CreateBounded<ActionRequest>(new BoundedChannelOptions(1000)
        {
            SingleWriter = true, SingleReader = true, FullMode = BoundedChannelFullMode.Wait
        });
        oldQueue.Writer.Complete();
        resetTokenSource.Cancel();
        if (CurrentActionType != 0 || CurrentActionValue != 0)
        {
            UpdateActionChannel(0, 0);
        }
        
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "ToMachineActionChannel channel queue complete and reset token source cancelled");
        }
        
        StartActionQueueHandler();
        
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "ToMachineActionChannel reset completed");
        }
    }
}
