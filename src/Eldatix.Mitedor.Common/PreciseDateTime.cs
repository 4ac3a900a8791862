using System;

namespace Eldatix.Mitedor.Common;

/// <summary>
/// The current time with the clock's full resolution, for time stamps of received packets, log entries and
/// published data. On .NET (Windows: GetSystemTimePreciseAsFileTime, Linux: clock_gettime) DateTime.UtcNow has
/// sub-microsecond resolution, so it is read directly.
/// </summary>
public static class PreciseDateTime
{
    public static DateTime UtcNow => DateTime.UtcNow;
}
