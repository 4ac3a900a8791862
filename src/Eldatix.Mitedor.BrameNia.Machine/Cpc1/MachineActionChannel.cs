/*
 * Base for an indexed machine action channel whose current action type, value and acknowledgement
 * only derived classes can set, and which each subclass must define how to reset.
 */
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public abstract class MachineActionChannel(int channelIndex, bool isAcknowledgementEnabled)
{
    public int ChannelIndex { get; } = channelIndex;
    public bool IsAcknowledgementEnabled { get; } = isAcknowledgementEnabled;
    public int CurrentActionType { get; protected set; } = 0;
    public int CurrentActionValue { get; protected set; } = 0;
    public int CurrentAcknowledgement { get; protected set; } = 0;

    public abstract void Reset();
} 
