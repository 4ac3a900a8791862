/*
 * Defines the fixed lookup table that turns each ProcessStatusEnum value into what the status
 * handler needs: the group it is keyed under, the text shown, a warning level, a ranking priority
 * and a point-of-interest Guid. The handler looks an entry up by enum value and passes the group
 * and the int value of the priority to its prioritizer. Later it reads Text, WarningState and
 * PointOfInterestGuid back from whichever entries the prioritizer returns. The table is built once
 * in a static initializer, so every Guid string is parsed on first use of the class.
 */
using System;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus
{
    /// <summary>
    /// Statuses is filled in the static initializer. A FormatException or ArgumentNullException
    /// from any Guid.Parse, or an ArgumentException from a duplicate key in the collection
    /// initializer, therefore surfaces as a TypeInitializationException the first time the class is
    /// touched. In the handler that first touch is the _statusMessages field initializer, so
    /// constructing a ProcessStatusHandler fails.
    /// </summary>
    internal static class ProcessStatusCollection
    {
        /// <summary>
        /// Public, static and not readonly, so code with access to this internal class can add,
        /// replace or reassign entries, and every handler sees the change. Entries share groups:
        /// Load holds two levels, Vibration three, Temperature three, Connection five,
        /// MachineInterrupt the four OutsideOfLimits entries and MachineNotification the four
        /// LimitSet entries. Because the handler clears statuses by group, removing Load drops both
        /// load levels at once. Each enum value the handler looks up must have a key here, or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<ProcessStatusEnum, ProcessStatusEntry> Statuses = new()
        {
            {
                ProcessStatusEnum.Ready, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Ready, Text = SilentToolsKeyPhrase.StatusEnum_READY, WarningState = WarningState.None,
                    Priority =  PriorityLevel.Normal, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.Ready)
                }
            },
            {
                ProcessStatusEnum.CutIn, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.CutIn, Text = SilentToolsKeyPhrase.StatusEnum_CUT_IN, WarningState = WarningState.Normal,
                    Priority =  PriorityLevel.Process, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.CutIn)
                }
            },
            {
                ProcessStatusEnum.CutOut, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.CutOut, Text = SilentToolsKeyPhrase.StatusEnum_CUT_OUT, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.CutOut)
                }
            },
            {
                ProcessStatusEnum.LoadOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Load, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_OVER, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.LoadOverMax)
                }
            },
            {
                ProcessStatusEnum.LoadHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Load, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_HIGH, WarningState = WarningState.Warning,
                    Priority = PriorityLevel.ProcessWarning, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.LoadHigh)
                }
            },
            {
                ProcessStatusEnum.ChatterIntense, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER_INTENSE,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.ChatterIntense)
                }
            },
            {
                ProcessStatusEnum.Chatter, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.Chatter)
                }
            },
            {
                ProcessStatusEnum.ChatterSlight, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER_SLIGHT,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.ChatterSlight)
                }
            },
            {
                ProcessStatusEnum.TemperatureOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_OVER,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.TemperatureOverMax)
                }
            },
            {
                ProcessStatusEnum.TemperatureHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.TemperatureHigh)
                }
            },
            {
                ProcessStatusEnum.TemperatureLow, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_LOW,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.TemperatureLow)
                }
            },
            {
                ProcessStatusEnum.InsertDurationHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Insert, Text = SilentToolsKeyPhrase.StatusEnum_INSERT_DURATION_HIGH,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.InsertDurationHigh)
                }
            },
            {
                ProcessStatusEnum.InsertDurationOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Insert, Text = SilentToolsKeyPhrase.StatusEnum_INSERT_DURATION_OVER,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.InsertDurationOverMax)
                }
            },
            {
                ProcessStatusEnum.BatteryLow, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Battery, Text = SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW, WarningState = WarningState.Warning,
                    Priority = PriorityLevel.ProcessWarning, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.BatteryLow)
                }
            },
            {
                ProcessStatusEnum.BatteryCritical, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Battery, Text = SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.BatteryCritical)
                }
            },
            {
                ProcessStatusEnum.NotConnected, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_NOT_CONNECTED,
                    WarningState = WarningState.None, Priority = PriorityLevel.Normal,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.NotConnected)
                }
            },
            {
                ProcessStatusEnum.Calibration, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Calibration, Text = SilentToolsKeyPhrase.StatusEnum_CALIBRATION,
                    WarningState = WarningState.None, Priority = PriorityLevel.Normal,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.Calibration)
                }
            },
            {
                ProcessStatusEnum.LoadOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_OVER_SAFE_RETRACT,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.LoadOutsideOfLimits)
                }
            },
            {
                ProcessStatusEnum.DeflectionOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_DeflectionOutsideOfLimits,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.DeflectionOutsideOfLimits)
                }
            },
            {
                ProcessStatusEnum.VibrationOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_VIBRATION_OVER_SAFE_RETRACT, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.VibrationOutsideOfLimits)
                }
            },
            {
                ProcessStatusEnum.TemperatureOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_TemperatureOutsideOfLimits, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.TemperatureOutsideOfLimits)
                }
            },
            {
                ProcessStatusEnum.Reconnecting, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_RECONNECTING,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.OperationCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.Reconnecting)
                }
            },
            {
                ProcessStatusEnum.ConnectionUnreliable, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_CONNECTION_UNRELIABLE,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.ConnectionUnreliable)
                }
            },
            {
                ProcessStatusEnum.LostConnection, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_LOST_CONNECTION,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.OperationCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.LostConnection)
                }
            },
            {
                ProcessStatusEnum.SensorMissing, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_SENSOR_MISSING,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.SensorMissing)
                }
            },
            {
                ProcessStatusEnum.LoadLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification, Text = SilentToolsKeyPhrase.StatusEnum_LoadLimitSet,
                    WarningState = WarningState.None, Priority = PriorityLevel.Process,
                    PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.LoadLimitSet)
                }
            },
            {
                ProcessStatusEnum.VibrationLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_VibrationLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.VibrationLimitSet)
                }
            },
            {
                ProcessStatusEnum.TemperatureLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_TemperatureLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.TemperatureLimitSet)
                }
            },
            {
                ProcessStatusEnum.DeflectionLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_DeflectionLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse(StatusPointOfInterestGuids.DeflectionLimitSet)
                }
            }
        };
    }

    /// <summary>
    /// A value type. Reading Statuses[x] yields a copy, so changing a property on a retrieved entry
    /// never alters the table, and assigning a property directly through the dictionary indexer
    /// does not compile. To change an entry, store a whole new struct under its key. The handler
    /// passes these copies to its prioritizer and reads them back from GetHighestPriorityValues.
    /// </summary>
    internal struct ProcessStatusEntry
    {
        /// <summary>
        /// The group, not the individual status, is the key given to ValuePrioritizer.AddValue and
        /// the unit that RemoveValues clears. The handler's prioritizer is also constructed with
        /// the Ready group paired with the Ready entry.
        /// </summary>
        public ProcessStatusGroup Identifier { get; set; }
        /// <summary>
        /// Holds the SilentToolsKeyPhrase value as given. The handler copies it unchanged into the
        /// list published on ProcessStatusTextInternal and into its trace log, one string per
        /// returned entry.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Used for the overall status: the handler publishes the largest WarningState among the
        /// returned entries, comparing by the enum's numeric order. The per-sensor load, vibration
        /// and temperature warning streams do not read this property; they get values the handler
        /// sets itself next to each AddStatus call.
        /// </summary>
        public WarningState WarningState { get; set; }
        /// <summary>
        /// Cast to int and handed to the prioritizer as the ranking value, so the enum's underlying
        /// numbers, not its names, decide which entries GetHighestPriorityValues returns. Many
        /// entries share a level such as ProcessCritical, and within the Connection group the
        /// levels range from Normal to OperationCritical. The handler iterates whatever is returned
        /// and shows every Text in it.
        /// </summary>
        public PriorityLevel Priority { get; set; }
        /// <summary>
        /// Emitted on the handler's RecordingSource on each tick with a UTC timestamp: one Guid per
        /// returned entry, or the Ready entry's Guid when none are returned.
        /// </summary>
        public Guid PointOfInterestGuid { get; set; }
    }
}
