/*
 * Holds a channel index and a double value, both fixed at construction.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class ToMachineDataUpdateRequest(int channelIndex, double value)
{
    public int ChannelIndex { get; } = channelIndex;
    public double Value { get; } = value;
} 
