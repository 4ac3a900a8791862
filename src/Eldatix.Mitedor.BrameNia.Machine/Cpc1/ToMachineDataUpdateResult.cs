/*
 * Outcomes an update of machine data can report, with Success as zero.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    public enum ToMachineDataUpdateResult
    {
        Success,
        ChannelIndexOutOfRange,
        ValueOutOfRange,
        MachineNotFound,
    }
}
