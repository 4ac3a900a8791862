namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    /// <summary>
    /// Action types of the machine interface that every Cpc1 machine handles (numbers as in
    /// <see cref="Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1.PredefinedActions"/>).
    /// </summary>
    public enum PredefinedActionType
    {
        Ping = 1,
        ActiveToolId = 2,
        GetActiveToolId = 3,
        MachineReseted = 4,
        SetActiveSpindle = 5,
        ReadyForCuttingCheck = 6,
        AxesOutputMode = 17,
        GetAxesOutputMode = 19,
    }

    /// <summary>
    /// Action types with which the machine and the tool monitoring exchange limits and limit events.
    /// </summary>
    public enum ToolingActionType
    {
        LoadLimit = 256,
        VibrationLimit = 257,
        TemperatureLimit = 258,
        DCLimit = 259,
        InCutSensitivity = 260,
        ResetLoadOffset = 261,
        LoadOutsideOfLimit = 262,
        VibrationOutsideOfLimit = 263,
        TemperatureOutsideOfLimit = 264,
        DeflectionOutsideOfLimit = 265,
        SupplyVoltageLow = 266,
        SystemUnavailable = 267,
    }

    /// <summary>
    /// Action types with which the machine starts and stops the recording of a production record.
    /// </summary>
    public enum ProductionRecordActionType
    {
        StartProductionRecord = 512,
        StopProductionRecord = 513,
    }
}
