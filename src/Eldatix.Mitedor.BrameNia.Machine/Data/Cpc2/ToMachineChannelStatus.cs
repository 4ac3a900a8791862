/*
 * Bit flags for the status of one channel sent to the machine; values combine with bitwise OR.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    [Flags]
    public enum ToMachineChannelStatus
    {
        None = 0,
        ToolConnected = 1 << 0,
        ToolInCut = 1 << 1,
        BatteryNotLow = 1 << 2,
        ToolChange = 1 << 3,

        /// <summary>
        /// Alarm flags start at bit 8, so bits 4 to 7 are unused. For example,
        /// ToolConnected|AlarmStopMachine is 1+256=257.
        /// </summary>
        AlarmStopMachine = 1 << 8,
        AlarmStopInterrupt = 1 << 9,
        AlarmStopSelected = 1 << 10
    }
}
