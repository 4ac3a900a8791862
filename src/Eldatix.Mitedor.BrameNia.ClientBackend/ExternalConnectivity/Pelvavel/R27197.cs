/*
 * Bit flags for a status word, combined with bitwise OR; None is 0 and each other member sets one
 * bit.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel;

[Flags]
public enum R27197
{
    None = 0,
    SpindleRunning = 0b1,
    FeedAxisRunning = 0b10,
    RapidFeedActive = 0b100,
    ProgramRunning = 0b1000,
    /// <summary>
    /// Bit value 16 has no member, so this is 32.
    /// </summary>
    CutValid = 0b100000,
    ToolChangeProcess = 0b1000000,
    Reset = 0b10000000,
    ReducedMonitoring = 0b100000000,
    ProcessActive = 0b1000000000,
    ClearAlarm = 0b100000000000,

    Heartbeat = 0b100000000000000,
}
