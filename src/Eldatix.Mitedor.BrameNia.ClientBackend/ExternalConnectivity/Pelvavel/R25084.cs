/*
 * Defines the bits of a status word, with each member a distinct single bit so that states combine
 * with bitwise OR and None (zero) means no bit is set.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel;

[Flags]
public enum R25084
{
    None = 0,
    ReadyForOperation = 0b1,
    Collision = 0b10,
    ToolBreakage = 0b100,
    ToolWorn = 0b1000,
    NoCut = 0b10000,
    CoolantAlarm = 0b100000,
    StopMachineAlarm = 0b1000000,
    StopInitInterruptAlarm = 0b10000000,
    StopAfterBlockInitInterruptAlarm = 0b100000000,
    BatteryLow = 0b1000000000,
    InitToolChange = 0b10000000000,
    ToolConnectedAndReady = 0b100000000000,

    /// <summary>
    /// Bits 12 and 13 have no member, so Heartbeat is bit 14 (value 16384).
    /// </summary>
    Heartbeat = 0b100000000000000,
    AdaptiveActive = 0b1000000000000000,

    // Alarms kept on the client side only: above the 16 bits that are written to the machine.
    SpindleOverloadAlarm = 1 << 16,
    TemperatureAlarm = 1 << 17,
    FeedAlarm = 1 << 18,
    VibrationAlarm = 1 << 19,
    DeflectionAlarm = 1 << 20,
    MachiningBlockedAlarm = 1 << 21,
}
