/*
 * Defines how callers talk to a machine through numbered channels. They send action type/value
 * pairs, with or without acknowledgement, check whether a channel is available, and set feed,
 * speed or auxiliary values. Events report incoming actions and data that was received or sent.
 */
using System;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    public interface IMachine
    {
        event EventHandler<ActionReceivedEventArgs> ActionReceived;
        event EventHandler<DataReceivedEventArgs> DataReceived;
        event EventHandler<DataSentEventArgs> DataSent;
        Task<IActionRequest> SendAcknowledgedActionAsync(int channelIndex, int actionType, int actionValue);
        Task<IActionRequest> SendActionAsync(int channelIndex, int actionType, int actionValue);
        ToMachineDataUpdateResult SetFeedMultiplicator(int channelIndex, double value);
        ToMachineDataUpdateResult SetSpeedMultiplicator(int channelIndex, double value);
        ToMachineDataUpdateResult SetAux(int channelIndex, double value);
        /// <summary>
        /// Sets several channel values in one call. Unlike the single-channel overload, it returns
        /// no result.
        /// </summary>
        void SetAux(params ToMachineDataUpdateRequest[] channelValues);
        bool IsAcknowledgedActionChannelAvailable(int channelIndex);
        bool IsActionChannelAvailable(int channelIndex);
        void Reset();
    }
}
