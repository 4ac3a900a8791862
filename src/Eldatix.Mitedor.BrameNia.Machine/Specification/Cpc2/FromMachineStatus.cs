/*
 * Machine-wide status flags. Bit 0 is undefined, so MachineReset is 2.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    [Flags]
    public enum FromMachineStatus
    {
        None = 0,
        MachineReset = 1 << 1,
        SystemShutdown = 1 << 2
    }
}
