/*
 * Checks a numbered sequence of values that arrive from a machine in requests, and answers each
 * one. HandleActionAsync counts each request by its action type and compares its value with
 * ExpectedValue. It records any mismatch as a ComTestError, then sends an acknowledged reply and
 * counts whether that reply succeeded. ExpectedValue and LastReceivedValue carry over between
 * calls, so each result depends on the values received before it.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Renvivan;

using System.Collections.ObjectModel;
using MachineIntegration;
using Nito.Disposables;

public class ComTest : ViewModelBase
{
    private int _ExpectedValue;
    public int ExpectedValue
    {
        get => _ExpectedValue;
        private set => SetProperty(ref _ExpectedValue, value);
    }

    private int _ComTestActionsReceived;

    public int ComTestActionsReceived
    {
        get => _ComTestActionsReceived;
        private set => SetProperty(ref _ComTestActionsReceived, value);
    }

    private int _ComTestActionsSent;

    public int ComTestActionsSent
    {
        get => _ComTestActionsSent;
        private set => SetProperty(ref _ComTestActionsSent, value);
    }

    private int _OtherActionsReceived;

    public int OtherActionsReceived
    {
        get => _OtherActionsReceived;
        private set => SetProperty(ref _OtherActionsReceived, value);
    }

    private int _ErrorActionsSent;
    public int ErrorActionsSent
    {
        get => _ErrorActionsSent;
        set => SetProperty(ref _ErrorActionsSent, value);
    }

    private int _LastReceivedValue;
    public int LastReceivedValue
    {
        get => _LastReceivedValue;
        private set => SetProperty(ref _LastReceivedValue, value);
    }

    private int _ExpectedValuesReceived;
    public int ExpectedValuesReceived
    {
        get => _ExpectedValuesReceived;
        private set => SetProperty(ref _ExpectedValuesReceived, value);
    }

    private int _OtherValuesReceived;
    public int OtherValuesReceived
    {
        get => _OtherValuesReceived;
        private set => SetProperty(ref _OtherValuesReceived, value);
    }
    
    public ObservableCollection<ComTestError> UnexpectedValues { get; } = [];
    public async Task HandleActionAsync(MachineRequest request, IMachineManagerCpc1 machineManager)
    {
        int actionType = request.ActionType;
        int actionValue = request.ActionValue;
        IDisposable deferral = request.Deferral;

        int receivedValue;

        if (actionType == RenvivanActions.ComTestFromMachine)
        {
            ComTestActionsReceived++;
        }
        else
        {
            OtherActionsReceived++;
        }

        receivedValue = actionValue;

        var wasExpected = false;

        // A value one above the previous one resets ExpectedValue to that value. For example, if
        // the value jumps from 4 to 7, the 7 is logged as expected 5, received 7, and the next
        // value, 8, counts as expected again.
        if (receivedValue == LastReceivedValue+1)
        {
            ExpectedValue = receivedValue;
        }
        if (receivedValue == ExpectedValue)
        {
            ExpectedValuesReceived++;
            wasExpected = true;
        }
        else
        {
            OtherValuesReceived++;
            var errorResult = new ComTestError(ExpectedValue, receivedValue);

            // The error is added through SynchronizationContext.Post instead of directly, so it
            // may appear in the collection only after this method returns.
            SynchronizationContext.Post(_ =>
            {
                UnexpectedValues.Add(errorResult);
            }, null);
        }
        ExpectedValue++;

        LastReceivedValue = receivedValue;
        // The request's deferral is released before the reply is sent, so the request is not held
        // open for the reply's round trip.
        await deferral.ToAsyncDisposable().DisposeAsync();

        // A matching value is echoed back with ComTestToMachine. A mismatch is answered with
        // ComTestUnexpectedValueToMachine, carrying int.MaxValue instead of the value.
        var sendRequest = wasExpected
            ? await machineManager.SendActionAsync(RenvivanActions.ComTestToMachine, LastReceivedValue,
                ActionClass.Acknowledged, autoReconnect:true)
            : await machineManager.SendActionAsync(RenvivanActions.ComTestUnexpectedValueToMachine, int.MaxValue,
                ActionClass.Acknowledged, autoReconnect:true);

        await sendRequest.WaitAsync();

        // A reply counts as sent only when it both completed and reported Success; every other
        // outcome counts toward ErrorActionsSent.
        if (sendRequest is { Status: Machine.Cpc1.ActionRequestStatus.Completed, Result: Machine.Cpc1.ActionRequestResult.Success })
        {
            ComTestActionsSent++;
        }
        else
        {
            ErrorActionsSent++;
        }
    }

    public ComTest() : base(null)
    {
    }
}

/// <summary>
/// Holds one mismatch: the value ExpectedValue had at that moment and the value actually received.
/// </summary>
public class ComTestError
{
    public ComTestError(int expectedValue, int receivedValue)
    {
        ExpectedValue = expectedValue;
        ReceivedValue = receivedValue;
    }

    public int ExpectedValue { get; }

    public int ReceivedValue { get; }
}
