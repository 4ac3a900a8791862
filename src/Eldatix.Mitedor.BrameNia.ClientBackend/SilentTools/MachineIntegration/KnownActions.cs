/*
 * Builds, once per process, a lookup table from machine action identifiers to metadata for each
 * action. Each entry holds localized name, description and recommended-use key phrases, a function
 * that picks a log-event description, and the action's numeric type, acknowledgement class and
 * direction. The static constructor creates the dictionary and passes it to
 * AddKnownActionsMetadata, which collects every ActionMetadata in a list and then inserts each one
 * under ActionId.Get of its type and class. Callers read KnownActionsMetadata, and the runtime has
 * run the static constructor before that first read.
 */
using System.Diagnostics.CodeAnalysis;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration;

/// <summary>
/// Provide detailed information about machine actions that have been developed at the time of
/// this implementation
/// </summary>
public static class KnownActions
{
    /// <summary>
    /// Keyed by the ActionId built from an entry's action type number and ActionClass. It holds one
    /// entry per distinct key from the list in AddKnownActionsMetadata. The property has no setter,
    /// so it is assigned only in the static constructor.
    /// </summary>
    public static Dictionary<ActionId, ActionMetadata> KnownActionsMetadata { get; }

    /// <summary>
    /// The runtime runs this exactly once, before any static member is first used, so the table is
    /// already filled when callers first read it.
    /// </summary>
    static KnownActions()
    {
        KnownActionsMetadata = new Dictionary<ActionId, ActionMetadata>();
        AddKnownActionsMetadata(KnownActionsMetadata);
    }

    /// <summary>
    /// Builds every known action as an ActionMetadata and adds it to the given dictionary. Entries
    /// already in the target are kept, because insertion uses TryAdd.
    /// </summary>
    private static void AddKnownActionsMetadata(Dictionary<ActionId, ActionMetadata> target)
    {
        // A null dictionary throws ArgumentNullException here, before any metadata is built.
        ArgumentNullException.ThrowIfNull(target);

        // The list holds all entries until the final loop, so list order decides which entry wins
        // when two entries map to the same key. Ping is the only BiDirectional action in the table
        // and is Acknowledged.
        List<ActionMetadata> actions =
        [
            new(SilentToolsKeyPhrase.MachineAction_Ping_Name, SilentToolsKeyPhrase.MachineAction_Ping_Description,
                SilentToolsKeyPhrase.MachineAction_Ping_RecommendedUse, _ => SilentToolsKeyPhrase.LogEventDescription_PingReceived,
                (int)PredefinedActionType.Ping, ActionClass.Acknowledged, ActionDirection.BiDirectional, true)
        ];

        // ActiveToolLocation comes from the machine and pairs with the RequestActiveToolLocation
        // entry below, which goes to the machine. It passes only seven arguments, so the later
        // ActionMetadata parameters take their declared defaults.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_ActiveToolLocation_Name,
            SilentToolsKeyPhrase.MachineAction_ActiveToolLocation_Description,
            SilentToolsKeyPhrase.MachineAction_ActiveToolLocation_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_ActiveToolLocation, (int)PredefinedActionType.ActiveToolId,
            ActionClass.NotAcknowledged, ActionDirection.FromMachine));

        // Unlike the entry it requests, this one passes true for the flag that follows the
        // direction.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_RequestActiveToolLocation_Name,
            SilentToolsKeyPhrase.MachineAction_RequestActiveToolLocation_Description,
            SilentToolsKeyPhrase.MachineAction_RequestActiveToolLocation_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_RequestActiveToolLocation,
            (int)PredefinedActionType.GetActiveToolId,
            ActionClass.NotAcknowledged, ActionDirection.ToMachine, true));

        // Like ActiveToolLocation, this entry and the two axes-mode entries below leave out the
        // flag and numeric arguments, so ActionMetadata's defaults apply.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_MachineReset_Name,
            SilentToolsKeyPhrase.MachineAction_MachineReset_Description,
            SilentToolsKeyPhrase.MachineAction_MachineReset_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_MachineReset, (int)PredefinedActionType.MachineReseted,
            ActionClass.NotAcknowledged, ActionDirection.FromMachine));

        // AxesMode (FromMachine) and RequestAxesMode (ToMachine) form the same kind of report and
        // request pair as the tool-location actions.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_AxesMode_Name,
            SilentToolsKeyPhrase.MachineAction_AxesMode_Description,
            SilentToolsKeyPhrase.MachineAction_AxesMode_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_AxesMode, (int)PredefinedActionType.AxesOutputMode, ActionClass.NotAcknowledged,
            ActionDirection.FromMachine));

        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_RequestAxesMode_Name,
            SilentToolsKeyPhrase.MachineAction_RequestAxesMode_Description,
            SilentToolsKeyPhrase.MachineAction_RequestAxesMode_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_RequestAxesMode, (int)PredefinedActionType.GetAxesOutputMode, ActionClass.NotAcknowledged,
            ActionDirection.ToMachine));

        // This is the only PredefinedActionType entry other than Ping that is Acknowledged.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_IsReadyToMachine_Name,
            SilentToolsKeyPhrase.MachineAction_IsReadyToMachine_Description,
            SilentToolsKeyPhrase.MachineAction_IsReadyToMachine_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_IsReadyToMachine, (int)PredefinedActionType.ReadyForCuttingCheck,
            ActionClass.Acknowledged, ActionDirection.FromMachine, true));

        // The log-description function reads the entry's Result and ActionValue.
        // ActionValueOutOfRange gives the out-of-range phrase, and Success gives the disable
        // phrase when the value is 0. For example, a Success with value 0 gives
        // DisableUpperLoadLimit, and a Success with value 50 gives SetUpperLoadLimit. Any other
        // result falls back to the set phrase. The two numbers after the flag are 100 and 3.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SetUpperLoadLimit_Name,
            SilentToolsKeyPhrase.MachineAction_SetUpperLoadLimit_Description,
            SilentToolsKeyPhrase.MachineAction_SetUpperLoadLimit_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase
                    .LogEventDescription_UpperLoadLimitOutOfRange,
                Machine.Cpc1.ActionRequestResult.Success => logEntry.ActionValue == 0
                    ? SilentToolsKeyPhrase.LogEventDescription_DisableUpperLoadLimit
                    : SilentToolsKeyPhrase.LogEventDescription_SetUpperLoadLimit,
                _ => SilentToolsKeyPhrase.LogEventDescription_SetUpperLoadLimit,
            }, (int)ToolingActionType.LoadLimit, ActionClass.Acknowledged, ActionDirection.FromMachine, true, 100, 3));

        // Same three-way mapping as the load limit: out of range, disable on a successful 0, set
        // otherwise. The numbers after the flag are 100 and 0.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SetUpperVibrationLimit_Name,
            SilentToolsKeyPhrase.MachineAction_SetUpperVibrationLimit_Description,
            SilentToolsKeyPhrase.MachineAction_SetUpperVibrationLimit_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase
                    .LogEventDescription_UpperVibrationLimitOutOfRange,
                Machine.Cpc1.ActionRequestResult.Success => logEntry.ActionValue == 0
                    ? SilentToolsKeyPhrase.LogEventDescription_DisableUpperVibrationLimit
                    : SilentToolsKeyPhrase.LogEventDescription_SetUpperVibrationLimit,
                _ => SilentToolsKeyPhrase.LogEventDescription_SetUpperVibrationLimit,
            }, (int)ToolingActionType.VibrationLimit, ActionClass.Acknowledged, ActionDirection.FromMachine, true, 100,
            0));

        // Follows the same mapping as the other upper limits. The temperature limit and the
        // deflection limit below are the only entries that pass a UnitCategory.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SetUpperTemperatureLimit_Name,
            SilentToolsKeyPhrase.MachineAction_SetUpperTemperatureLimit_Description,
            SilentToolsKeyPhrase.MachineAction_SetUpperTemperatureLimit_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase
                    .LogEventDescription_UpperTemperatureLimitOutOfRange,
                Machine.Cpc1.ActionRequestResult.Success => logEntry.ActionValue == 0
                    ? SilentToolsKeyPhrase.LogEventDescription_DisableUpperTemperatureLimit
                    : SilentToolsKeyPhrase.LogEventDescription_SetUpperTemperatureLimit,
                _ => SilentToolsKeyPhrase.LogEventDescription_SetUpperTemperatureLimit,
            }, (int)ToolingActionType.TemperatureLimit, ActionClass.Acknowledged, ActionDirection.FromMachine, true,
            167, 10, UnitCategory.Temperature));

        // Keyed by ToolingActionType.DCLimit and uses the deflection phrases. The numbers after
        // the flag are 5000 and 0, with UnitCategory.Length.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SetUpperDeflectionLimit_Name,
            SilentToolsKeyPhrase.MachineAction_SetUpperDeflectionLimit_Description,
            SilentToolsKeyPhrase.MachineAction_SetUpperDeflectionLimit_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase
                    .LogEventDescription_UpperDeflectionLimitOutOfRange,
                Machine.Cpc1.ActionRequestResult.Success => logEntry.ActionValue == 0
                    ? SilentToolsKeyPhrase.LogEventDescription_DisableUpperDeflectionLimit
                    : SilentToolsKeyPhrase.LogEventDescription_SetUpperDeflectionLimit,
                _ => SilentToolsKeyPhrase.LogEventDescription_SetUpperDeflectionLimit,
            }, (int)ToolingActionType.DCLimit, ActionClass.Acknowledged, ActionDirection.FromMachine, true,
            5000, 0, UnitCategory.Length));

        // Has no value-0 branch. Out of range gives the generic MachineLog_ValueOutOfRange phrase
        // rather than an action-specific one, ActionNotAvailable gives its own phrase, and Success
        // or any other result gives the sensitivity phrase.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SetCutDetectionSensitivity_Name,
            SilentToolsKeyPhrase.MachineAction_SetCutDetectionSensitivity_Description,
            SilentToolsKeyPhrase.MachineAction_SetCutDetectionSensitivity_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase.MachineLog_ValueOutOfRange,
                Machine.Cpc1.ActionRequestResult.ActionNotAvailable =>
                    SilentToolsKeyPhrase.LogEventDescription_ActionNotAvailable,
                Machine.Cpc1.ActionRequestResult.Success =>
                    SilentToolsKeyPhrase.LogEventDescription_SetCutDetectionSensitivity,
                _ => SilentToolsKeyPhrase.LogEventDescription_SetCutDetectionSensitivity,
            }, (int)ToolingActionType.InCutSensitivity, ActionClass.Acknowledged, ActionDirection.FromMachine, true,
            1000, 0));

        // Maps results the same way as cut-detection sensitivity, with the recording-started
        // phrase for success and unknown results. The first number after the flag is int.MaxValue,
        // the largest value an int can hold.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_StartRecording_Name,
            SilentToolsKeyPhrase.MachineAction_StartRecording_Description,
            SilentToolsKeyPhrase.MachineAction_StartRecording_RecommendedUse,
            logEntry => logEntry.Result switch
            {
                Machine.Cpc1.ActionRequestResult.ActionValueOutOfRange => SilentToolsKeyPhrase.MachineLog_ValueOutOfRange,
                Machine.Cpc1.ActionRequestResult.ActionNotAvailable =>
                    SilentToolsKeyPhrase.LogEventDescription_ActionNotAvailable,
                Machine.Cpc1.ActionRequestResult.Success => SilentToolsKeyPhrase.LogEventDescription_RecordingStarted,
                _ => SilentToolsKeyPhrase.LogEventDescription_RecordingStarted,
            }, (int)ProductionRecordActionType.StartProductionRecord, ActionClass.Acknowledged, ActionDirection.FromMachine, true, int.MaxValue,
            0));

        // Uses a ProductionRecordActionType number. Its log description does not depend on the log
        // entry.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_StopRecording_Name,
            SilentToolsKeyPhrase.MachineAction_StopRecording_Description,
            SilentToolsKeyPhrase.MachineAction_StopRecording_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_RecordingStopped, (int)ProductionRecordActionType.StopProductionRecord,
            ActionClass.Acknowledged, ActionDirection.FromMachine, true));

        // A ToolingActionType entry whose log description does not depend on the log entry's
        // result or value.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_ResetLoadOffset_Name,
            SilentToolsKeyPhrase.MachineAction_ResetLoadOffset_Description,
            SilentToolsKeyPhrase.MachineAction_ResetLoadOffset_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_ResetLoadOffset, (int)ToolingActionType.ResetLoadOffset,
            ActionClass.Acknowledged, ActionDirection.FromMachine, true));

        // From here to the end of the list, every entry is Acknowledged, goes ToMachine, passes
        // true, and uses a fixed log description.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SystemUnavailable_Name,
            SilentToolsKeyPhrase.MachineAction_SystemUnavailable_Description,
            SilentToolsKeyPhrase.MachineAction_SystemUnavailable_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_SystemUnavailable, (int)ToolingActionType.SystemUnavailable,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Load outside of limits is a ToMachine counterpart to the FromMachine load-limit setting
        // above.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_LoadOutsideOfLimits_Name,
            SilentToolsKeyPhrase.MachineAction_LoadOutsideOfLimits_Description,
            SilentToolsKeyPhrase.MachineAction_LoadOutsideOfLimits_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_LoadOutsideOfLimits, (int)ToolingActionType.LoadOutsideOfLimit,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Vibration counterpart of the load-outside-of-limits entry, with the same class,
        // direction and flag.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_VibrationOutsideOfLimits_Name,
            SilentToolsKeyPhrase.MachineAction_VibrationOutsideOfLimits_Description,
            SilentToolsKeyPhrase.MachineAction_VibrationOutsideOfLimits_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_VibrationOutsideOfLimits,
            (int)ToolingActionType.VibrationOutsideOfLimit,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Temperature counterpart of the outside-of-limits entries, with no UnitCategory passed
        // here.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_TemperatureOutsideOfLimits_Name,
            SilentToolsKeyPhrase.MachineAction_TemperatureOutsideOfLimits_Description,
            SilentToolsKeyPhrase.MachineAction_TemperatureOutsideOfLimits_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_TemperatureOutsideOfLimits,
            (int)ToolingActionType.TemperatureOutsideOfLimit,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Deflection counterpart of the outside-of-limits entries, with its own ToolingActionType
        // number.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_DeflectionOutsideOfLimits_Name,
            SilentToolsKeyPhrase.MachineAction_DeflectionOutsideOfLimits_Description,
            SilentToolsKeyPhrase.MachineAction_DeflectionOutsideOfLimits_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_DeflectionOutsideOfLimits,
            (int)ToolingActionType.DeflectionOutsideOfLimit,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Last entry in the list. It is added only if no earlier entry produced the same ActionId.
        actions.Add(new ActionMetadata(SilentToolsKeyPhrase.MachineAction_SupplyVoltageLow_Name,
            SilentToolsKeyPhrase.MachineAction_SupplyVoltageLow_Description,
            SilentToolsKeyPhrase.MachineAction_SupplyVoltageLow_RecommendedUse,
            _ => SilentToolsKeyPhrase.LogEventDescription_SupplyVoltageLow, (int)ToolingActionType.SupplyVoltageLow,
            ActionClass.Acknowledged, ActionDirection.ToMachine, true));

        // Entries are inserted in list order, from Ping first to SupplyVoltageLow last.
        foreach (ActionMetadata metadata in actions)
        {
            // The key combines the int cast of an enum value with the class. Numbers from
            // PredefinedActionType, ToolingActionType and ProductionRecordActionType share one
            // number space, so two entries whose casts are equal and whose classes match produce
            // one key. When that happens, TryAdd keeps the first entry, returns false for the
            // later one, and skips it without throwing.
            target.TryAdd(ActionId.Get(metadata.ActionType, metadata.ActionClass), metadata);
        }
    }
}
