/*
 * Bit flags for the status of one channel read from the machine; None means no bit is set.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    [Flags]
    public enum FromMachineChannelStatus
    {
        None = 0,
        ProgramRunning = 1 << 0,
        ClearAlarm = 1 << 1
    }
}
