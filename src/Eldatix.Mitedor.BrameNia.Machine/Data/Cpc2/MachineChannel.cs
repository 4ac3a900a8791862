/*
 * Tracks one machine channel from periodic data frames. Update stamps each frame with the current
 * UTC time, pushes status and tool id into their data sources and passes the action fields to a
 * lock-guarded state machine. A change to a nonzero action type publishes an action request that
 * carries a task, and that task completes when the machine reports action type 0 again.
 * SetActionDone must be called after that request is handled before another action can be
 * published. Dispose releases the three sources so that later updates reach none of them.
 */
using Nito.AsyncEx;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class MachineChannel : IDisposable
    {
        private bool isPerformingAction;
        private int runningActionType;
        private int runningActionValue;
        private Cpc2ActionRequest? runningActionRequest;

        internal DataSource<FromMachineChannelStatus> _StatusSource = new(FromMachineChannelStatus.None);

        internal DataSource<ushort> _ToolIdSource { get; set; } = new(0);
        internal DataSource<Cpc2ActionRequest?> _ActionSource { get; set; } = new(null);

        public MachineChannel(int index, string name, string? description = null)
        {
            Index = index;
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        public ISingleDataSource<FromMachineChannelStatus> StatusSource
        {
            get
            {
                return _StatusSource;
            }
        }

        public ISingleDataSource<ushort> ToolIdSource
        {
            get
            {
                return _ToolIdSource;
            }
        }

        public ISingleDataSource<Cpc2ActionRequest?> ActionSource
        {
            get
            {
                return _ActionSource;
            }
        }

        /// <summary>
        /// Unset while an action is running. The published request holds its WaitAsync task, which
        /// completes when the action type returns to 0.
        /// </summary>
        private readonly AsyncManualResetEvent resetEvent = new();

        public void Update(FromMachineChannelData data)
        {
            // One timestamp is shared by all the sources, so values from the same frame line up.
            var nowBinary = DateTime.UtcNow.ToBinary();

            var status = data.Status;
            var toolCncId = data.ToolCncId;
            var actionType = data.ActionType;
            var actionValue = data.ActionValue;

            // The null-conditional calls make Update do nothing to the sources after Dispose has
            // nulled them.
            _StatusSource?.AddData(status, nowBinary);
            _ToolIdSource?.AddData(toolCncId, nowBinary);

            UpdateActionChannel(actionType, actionValue, nowBinary);
        }

        /// <summary>
        /// Serializes Update's action handling with SetActionDone, which may be called from another
        /// thread.
        /// </summary>
        private readonly object actionChannelLock = new();

        public int CurrentActionType { get; protected set; }

        public int CurrentActionValue { get; protected set; }

        private void UpdateActionChannel(int actionType, int actionValue, long now)
        {
            lock (actionChannelLock)
            {
                // Only transitions count. A repeated type with a new value is ignored: frames 5/1
                // then 5/2 leave CurrentActionValue at 1.
                if (actionType != CurrentActionType)
                {
                    CurrentActionType = actionType;
                    CurrentActionValue = actionValue;

                    if (actionType == 0)
                    {
                        // Finish current action if it the same as we sent
                        // Only as a second and final check
                        if (runningActionRequest != null && runningActionRequest.Status == ActionRequestStatus.RequestSent)
                        {
                            // This marks the internal record only, since the request published to
                            // ActionSource is a separate object.
                            runningActionRequest.Status = ActionRequestStatus.ResetSent;
                        }

                        // Completes the wait task handed out with the published request. With no
                        // running action, this just leaves the event set.
                        resetEvent.Set();
                        return;
                    }
                    else
                    {
                        // Until SetActionDone acknowledges the earlier action, a new nonzero type
                        // updates CurrentActionType but is not published. For example, the
                        // sequence 5, 0, 7 without SetActionDone publishes only 5.
                        if (!isPerformingAction)
                        {
                            isPerformingAction = true;
                            runningActionType = actionType;
                            runningActionValue = actionValue;

                            runningActionRequest = new Cpc2ActionRequest(Index, runningActionType, runningActionValue)
                            {
                                Status = ActionRequestStatus.RequestSent
                            };

                            // Resetting before taking the wait task keeps that task pending until
                            // the next type 0 frame, instead of it completing at once from an
                            // earlier Set.
                            resetEvent.Reset();

                            var waitForReset = resetEvent.WaitAsync();

                            _ActionSource?.AddData(new Cpc2ActionRequest(Index, actionType, actionValue, waitForReset), now);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledges the published action. Without this call, no later nonzero action type is
        /// published.
        /// </summary>
        public void SetActionDone()
        {
            lock (actionChannelLock)
            {
                if (isPerformingAction)
                {
                    isPerformingAction = false;
                    runningActionRequest = null;
                }
            }
        }

        #region IDisposable

        private bool disposedValue;

        /// <summary>
        /// The body runs only once. The sources are disposed and nulled only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _StatusSource?.Dispose();
                    _ToolIdSource?.Dispose();
                    _ActionSource?.Dispose();

                    _StatusSource = null;
                    _ToolIdSource = null;
                    _ActionSource = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
