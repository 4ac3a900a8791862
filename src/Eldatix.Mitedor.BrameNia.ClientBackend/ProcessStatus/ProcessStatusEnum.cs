/*
 * Internal list of process status names, covering connection states, cutting, load, chatter,
 * temperature, insert duration, battery, calibration, limit breaches and limit settings. Values
 * are implicit, so inserting or reordering a member shifts every later number.
 */
using System.Reactive.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;

/// <summary>
/// Represents the names of all possible events.
/// </summary>
enum ProcessStatusEnum
{
    /// <summary>
    /// Value 0, so it is the default.
    /// </summary>
    NotConnected,
    Ready,
    CutIn,
    CutOut,
    LoadOverMax,
    LoadHigh,
    ChatterIntense,
    Chatter,
    ChatterSlight,
    TemperatureOverMax,
    TemperatureHigh,
    TemperatureLow,
    InsertDurationOverMax,
    InsertDurationHigh,
    BatteryLow,
    BatteryCritical,
    Calibration,
    LoadOutsideOfLimits,
    VibrationOutsideOfLimits,
    TemperatureOutsideOfLimits,
    DeflectionOutsideOfLimits,
    Reconnecting,
    ConnectionUnreliable,
    LostConnection,
    SensorMissing,
    LoadLimitSet,
    VibrationLimitSet,
    TemperatureLimitSet,
    DeflectionLimitSet
}
