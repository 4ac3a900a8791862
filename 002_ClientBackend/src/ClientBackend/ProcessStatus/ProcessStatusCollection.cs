using System;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus
{
    internal static class ProcessStatusCollection
    {
        public static Dictionary<ProcessStatusEnum, ProcessStatusEntry> Statuses = new()
        {
            {
                ProcessStatusEnum.Ready, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Ready, Text = SilentToolsKeyPhrase.StatusEnum_READY, WarningState = WarningState.None,
                    Priority =  PriorityLevel.Normal, PointOfInterestGuid = Guid.Parse("b6c25a69-76b2-42d8-b0d6-f5fa1806474c")
                }
            },
            {
                ProcessStatusEnum.CutIn, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.CutIn, Text = SilentToolsKeyPhrase.StatusEnum_CUT_IN, WarningState = WarningState.Normal,
                    Priority =  PriorityLevel.Process, PointOfInterestGuid = Guid.Parse("7c974af5-cafd-4eca-b8e5-f64f3d04e3cd")
                }
            },
            {
                ProcessStatusEnum.CutOut, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.CutOut, Text = SilentToolsKeyPhrase.StatusEnum_CUT_OUT, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse("bb8540fb-d747-4d2a-b297-426395c142ea")
                }
            },
            {
                ProcessStatusEnum.LoadOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Load, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_OVER, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse("1ab7eee9-57bd-4162-a739-64bd512fb0b7")
                }
            },
            {
                ProcessStatusEnum.LoadHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Load, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_HIGH, WarningState = WarningState.Warning,
                    Priority = PriorityLevel.ProcessWarning, PointOfInterestGuid = Guid.Parse("e42fb89d-7072-4078-aed8-c4edae0e2d9a")
                }
            },
            {
                ProcessStatusEnum.ChatterIntense, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER_INTENSE,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("214d95fb-c1ec-4844-b2c0-a93f9b74259a")
                }
            },
            {
                ProcessStatusEnum.Chatter, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse("08feb62b-219a-4ccd-b24d-3fdc2b032400")
                }
            },
            {
                ProcessStatusEnum.ChatterSlight, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Vibration, Text = SilentToolsKeyPhrase.StatusEnum_CHATTER_SLIGHT,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse("4e008433-0af2-4ea3-8ca8-6bfb6a5c631e")
                }
            },
            {
                ProcessStatusEnum.TemperatureOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_OVER,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("08991a51-5398-41b0-b0ae-b71d4ef29a42")
                }
            },
            {
                ProcessStatusEnum.TemperatureHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_HIGH,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse("86ee8d17-4808-480f-b557-c25ea68af571")
                }
            },
            {
                ProcessStatusEnum.TemperatureLow, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Temperature, Text = SilentToolsKeyPhrase.StatusEnum_TEMPERATURE_LOW,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse("e853355b-f473-4e0b-99f3-0851a2cbb789")
                }
            },
            {
                ProcessStatusEnum.InsertDurationHigh, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Insert, Text = SilentToolsKeyPhrase.StatusEnum_INSERT_DURATION_HIGH,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.ProcessWarning,
                    PointOfInterestGuid = Guid.Parse("4421ac1a-8abb-437d-82fc-547844d12044")
                }
            },
            {
                ProcessStatusEnum.InsertDurationOverMax, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Insert, Text = SilentToolsKeyPhrase.StatusEnum_INSERT_DURATION_OVER,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("50746224-c4ce-41b4-9130-caf299fe59b0")
                }
            },
            {
                ProcessStatusEnum.BatteryLow, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Battery, Text = SilentToolsKeyPhrase.StatusEnum_BATTERY_LOW, WarningState = WarningState.Warning,
                    Priority = PriorityLevel.ProcessWarning, PointOfInterestGuid = Guid.Parse("6ce84804-952f-4d33-849f-afc47c9525d0")
                }
            },
            {
                ProcessStatusEnum.BatteryCritical, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Battery, Text = SilentToolsKeyPhrase.StatusEnum_BATTERY_CRITICAL,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("97c7676c-5247-45a0-acf4-a608e33e4be7")
                }
            },
            {
                ProcessStatusEnum.NotConnected, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_NOT_CONNECTED,
                    WarningState = WarningState.None, Priority = PriorityLevel.Normal,
                    PointOfInterestGuid = Guid.Parse("3ac42dc4-fbf5-4fd9-bd42-2011a9362d94")
                }
            },
            {
                ProcessStatusEnum.Calibration, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Calibration, Text = SilentToolsKeyPhrase.StatusEnum_CALIBRATION,
                    WarningState = WarningState.None, Priority = PriorityLevel.Normal,
                    PointOfInterestGuid = Guid.Parse("eea0000e-9c33-4038-8a37-17238cb399c5")
                }
            },
            {
                ProcessStatusEnum.LoadOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt, Text = SilentToolsKeyPhrase.StatusEnum_LOAD_OVER_SAFE_RETRACT,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("baff2941-45a6-4b41-bdc2-52a59225e633")
                }
            },
            {
                ProcessStatusEnum.DeflectionOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_DeflectionOutsideOfLimits,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("5c7b9fe2-3a7f-4aea-8d33-833096cf704a")
                }
            },
            {
                ProcessStatusEnum.VibrationOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_VIBRATION_OVER_SAFE_RETRACT, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse("8a5477b2-7a64-439e-ad6a-af5e6dbfb3b8")
                }
            },
            {
                ProcessStatusEnum.TemperatureOutsideOfLimits, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineInterrupt,
                    Text = SilentToolsKeyPhrase.StatusEnum_TemperatureOutsideOfLimits, WarningState = WarningState.Critical,
                    Priority = PriorityLevel.ProcessCritical, PointOfInterestGuid = Guid.Parse("5974b8f1-95f1-4fda-8a6a-5ae1cdc17a1f")
                }
            },
            {
                ProcessStatusEnum.Reconnecting, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_RECONNECTING,
                    WarningState = WarningState.Warning, Priority = PriorityLevel.OperationCritical,
                    PointOfInterestGuid = Guid.Parse("1dc8e3b7-498c-436d-abbc-d16b68ac762c")
                }
            },
            {
                ProcessStatusEnum.ConnectionUnreliable, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_CONNECTION_UNRELIABLE,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("67f10291-f86a-448d-91f8-384cebcd7712")
                }
            },
            {
                ProcessStatusEnum.LostConnection, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_LOST_CONNECTION,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.OperationCritical,
                    PointOfInterestGuid = Guid.Parse("244d0cc9-fce0-49b0-a4bd-714acd97bb79")
                }
            },
            {
                ProcessStatusEnum.SensorMissing, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.Connection, Text = SilentToolsKeyPhrase.StatusEnum_SENSOR_MISSING,
                    WarningState = WarningState.Critical, Priority = PriorityLevel.ProcessCritical,
                    PointOfInterestGuid = Guid.Parse("d73d0c50-b5b2-4cec-9b3d-0f9a502d411c")
                }
            },
            {
                ProcessStatusEnum.LoadLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification, Text = SilentToolsKeyPhrase.StatusEnum_LoadLimitSet,
                    WarningState = WarningState.None, Priority = PriorityLevel.Process,
                    PointOfInterestGuid = Guid.Parse("f082a0ec-8ae9-46ff-b182-a28e57aadf65")
                }
            },
            {
                ProcessStatusEnum.VibrationLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_VibrationLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse("daf417dd-b390-4453-913b-33060c62d744")
                }
            },
            {
                ProcessStatusEnum.TemperatureLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_TemperatureLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse("304e3955-bedd-4f7b-bb9d-e42b1fb36ed6")
                }
            },
            {
                ProcessStatusEnum.DeflectionLimitSet, new ProcessStatusEntry
                {
                    Identifier = ProcessStatusGroup.MachineNotification,
                    Text = SilentToolsKeyPhrase.StatusEnum_DeflectionLimitSet, WarningState = WarningState.None,
                    Priority = PriorityLevel.Process, PointOfInterestGuid = Guid.Parse("5941f2aa-8e70-4e1e-9c7f-57bd3966e18d")
                }
            }
        };
    }

    internal struct ProcessStatusEntry
    {
        public ProcessStatusGroup Identifier { get; set; }
        public string Text { get; set; }
        public WarningState WarningState { get; set; }
        public PriorityLevel Priority { get; set; }
        public Guid PointOfInterestGuid { get; set; }
    }
}
