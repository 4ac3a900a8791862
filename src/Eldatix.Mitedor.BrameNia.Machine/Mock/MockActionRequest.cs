/*
 * Implements IActionRequest as a plain container whose completion is one AsyncManualResetEvent;
 * every Wait and WaitAsync overload blocks on or awaits that single event, while Status and Result
 * are only stored here.
 */
using System.Threading;
using System.Threading.Tasks;

using Nito.AsyncEx;

using Eldatix.Mitedor.BrameNia.Machine.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    public class MockActionRequest : IActionRequest
    {
        public MockActionRequest(int actionType, int actionValue, bool isCompleted = false)
        {
            ActionType = actionType;
            ActionValue = actionValue;
            // Passing isCompleted as true creates the event already set, so every wait returns at
            // once; otherwise waits last until something outside calls Set on
            // ActionRequestCompleted.
            ActionRequestCompleted = new AsyncManualResetEvent(isCompleted);
        }

        public int ActionType { get; set; }
        public int ActionValue { get; set; }
        public ActionRequestStatus Status { get; set; }
        public ActionRequestResult Result { get; set; }
        public AsyncManualResetEvent ActionRequestCompleted { get; }

        public void Wait()
        {
            ActionRequestCompleted.Wait();
        }

        /// <summary>
        /// If the token is cancelled first, the wait ends with an OperationCanceledException rather
        /// than a normal return.
        /// </summary>
        public void Wait(CancellationToken cancellationToken)
        {
            ActionRequestCompleted.Wait(cancellationToken);
        }

        public Task WaitAsync()
        {
            return ActionRequestCompleted.WaitAsync();
        }

        public Task WaitAsync(CancellationToken cancellationToken)
        {
            return ActionRequestCompleted.WaitAsync(cancellationToken);
        }
    }
}
