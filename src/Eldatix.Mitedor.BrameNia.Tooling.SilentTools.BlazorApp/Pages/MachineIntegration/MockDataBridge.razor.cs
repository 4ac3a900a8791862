/*
 * Drives a mock machine data bridge from a Blazor page, using the CPC1 machine manager that it
 * looks up among the external services. OnInitialized copies each model axis's mode into axisModes
 * and builds the action list. OnParametersSet takes the send channel from the bridge. The first
 * OnAfterRender subscribes the DataBridgeViewer to the bridge's write and receive events, and
 * Dispose removes those same handlers. Sending resolves the action type and value from the
 * selected action or from the text fields, then calls the mock bridge on sendChannel while a busy
 * flag is set.
 */
#pragma warning disable RZ10012 // Found markup element with unexpected name.

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Machine;
using ActionMetadata = Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.ActionMetadata;
using MockDataBridgeImplementation = Eldatix.Mitedor.BrameNia.Machine.Mock.MockDataBridge;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common;
using LogLevel = Eldatix.Mitedor.Common.Logging.LogLevel;
using DataBridgeStatus = Eldatix.Mitedor.BrameNia.Machine.DataBridgeStatus;
using System.Globalization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using static Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration.KnownActions;

#pragma warning restore RZ10012 // Found markup element with unexpected name.

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration;

[Route("/mockdatabridge")]
[Layout(typeof(CleanLayout))]
public partial class MockDataBridge : SubscribingComponent
{
    /// <summary>
    /// Overwritten in OnParametersSet by the bridge's ChannelIndex, so 1 only remains when no
    /// bridge is present.
    /// </summary>
    private int sendChannel = 1; // Channel to send data on, default to 1

    private int activeCncId;
    private Dictionary<int, string> axisModes = new();
    private int axisModeValue;

    [Inject]
    public required INotificationService NS { get; set; }

    [Inject]
    public required IExternalConnectivity ExternalConnectivity { get; set; }

    public List<ActionMetadata> AvailableMachineActions { get; } = new List<ActionMetadata>();

    private string receivedAction;
    private string receivedAckAction;
    private int receivedData;

    /// <summary>
    /// Queried again on every access, and null when no external service implements
    /// IMachineManagerCpc1, so callers null-check it or go through IsMockDataBridgeEnabled.
    /// </summary>
    private IMachineManagerCpc1 MachineManagerCpc1 => ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();

    private bool IsMockDataBridgeEnabled => MachineManagerCpc1?.MockDataBridge != null;

    private void SetActiveTool()
    {
        MachineManagerCpc1?.MockDataBridge?.SetActiveTool(activeCncId);
    }

    /// <summary>
    /// Builds a bitmask with bit (axis index - 1) set for each axis whose mode string parses to
    /// Position, for example axes 1 and 3 in Position give 0b101 = 5. It then applies the mask
    /// locally and also sends it as unacknowledged action type 17.
    /// </summary>
    private async Task SetActiveModes()
    {
        if (axisModes == null)
        {
            return;
        }

        var positionModeMask = 0;

        foreach (var kvp in axisModes)
        {
            // Only indices 1 to 32 fit in an int mask, and other keys are skipped; index 32 sets
            // the sign bit.
            if (kvp.Key is >= 1 and <= 32)
            {
                if (Enum.TryParse<PositionOrSpeedOutputMode>(kvp.Value, out var mode))
                {
                    if (mode == PositionOrSpeedOutputMode.Position)
                    {
                        positionModeMask |= (1 << (kvp.Key - 1));
                    }
                    else
                    {
                        // Clearing is only relevant to bits set earlier in the loop, because the
                        // mask starts at 0.
                        positionModeMask &= ~(1 << (kvp.Key - 1));
                    }
                }
            }
        }

        if (IsMockDataBridgeEnabled)
        {
            IsSendingUnacknowledgedAction = true;
            MachineManagerCpc1.MockDataBridge.SetActivePositionMode(positionModeMask);
            await MachineManagerCpc1.MockDataBridge.MockUnacknowledgedActionAsync(17, positionModeMask, sendChannel);
            IsSendingUnacknowledgedAction = false;
        }
    }

    private DataBridgeViewer bridgeViewer;
    private MockDataBridgeImplementation bridge;

    /// <summary>
    /// A component reference such as bridgeViewer is only assigned after rendering, so subscribing
    /// has to wait for the first render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            // Kept in a field so Dispose unsubscribes from the same bridge instance it subscribed
            // to, even if the manager lookup would later return something else.
            bridge = MachineManagerCpc1?.MockDataBridge;
            if (bridge != null && bridgeViewer != null)
            {
                // Wire up the event handler
                bridge.BridgeDataWritten += bridgeViewer.DataSent;
                bridge.BridgeDataReceived += bridgeViewer.DataReceived;
            }
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        if (MachineManagerCpc1?.Model?.Axes is not null)
        {
            // Keyed by Axis.Index, so an axis with a repeated index overwrites the earlier entry.
            foreach (var axis in MachineManagerCpc1?.Model?.Axes ?? Array.Empty<Axis>())
            {
                axisModes[axis.Index] = axis.Mode.ToString() ?? "";
            }
        }

        InitializeAvailableActions();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        sendChannel = MachineManagerCpc1?.MockDataBridge?.ChannelIndex ?? 1;
    }

    private void OnSelectedMachineAction(ChangeEventArgs e)
    {
        // A null value maps to the placeholder -3. Non-numeric text makes int.Parse throw.
        int actionType = int.Parse((string)e.Value ?? "-3");
        if (actionType == -3) // First row is a placeholder
        {
            return;
        }

        // Negative types act as sentinels from the option list: -1 and -2 make a "Manual" action
        // whose type and value come from the text fields, and TryParseAction accepts empty text
        // for them.
        if (actionType == -1) // First ack action is custom
        {
            SelectedMachineAction = new ActionMetadata(
                "Manual", "Paste in actionType and value", "v", logEntry => { return "Manual"; }, -1,
                ActionClass.Acknowledged, ActionDirection.ToMachine, false);
            return;
        }

        if (actionType == -2) // First non-ack action is custom
        {
            SelectedMachineAction = new ActionMetadata(
                "Manual", "Paste in actionType and value", "v", logEntry => { return "Manual"; }, -2,
                ActionClass.NotAcknowledged, ActionDirection.ToMachine, false);
            return;
        }
        // Yields null when no listed action has this type. SendAcknowledgedActionAsync and
        // SendUnacknowledgedActionAsync then read the type from the text field.
        SelectedMachineAction = AvailableMachineActions.FirstOrDefault(x => x.ActionType == actionType);
    }

    private async void StatusChanged(object sender, EventArgs e)
    {

    }

    private ActionMetadata _SelectedMachineAction;
    public ActionMetadata SelectedMachineAction
    {
        get
        {
            return _SelectedMachineAction;
        }
        set
        {
            if (_SelectedMachineAction != value)
            {
                _SelectedMachineAction = value;
                // A positive type is shown in hex and locked, for example 26 becomes "0x1A". For
                // zero, negative or null, the field is unlocked and keeps its previous text.
                if (value != null && value.ActionType > 0)
                {
                    CurrentActionType = "0x" + value.ActionType.ToString("X");
                    IsCurrentActionTypeReadOnly = true;
                }
                else
                {
                    IsCurrentActionTypeReadOnly = false;
                }
            }
        }
    }

    private string _CurrentActionType;
    public string CurrentActionType
    {
        get { return _CurrentActionType; }
        set { _CurrentActionType = value; }
    }

    private string _CurrentActionValue;
    public string CurrentActionValue
    {
        get { return _CurrentActionValue; }
        set { _CurrentActionValue = value; }
    }

    private bool _IsCurrentActionTypeReadOnly;
    public bool IsCurrentActionTypeReadOnly
    {
        get { return _IsCurrentActionTypeReadOnly; }
        set { _IsCurrentActionTypeReadOnly = value; }
    }

    private bool _IsSendingAcknowledgedAction;
    public bool IsSendingAcknowledgedAction
    {
        get { return _IsSendingAcknowledgedAction; }
        set { _IsSendingAcknowledgedAction = value; }
    }

    private bool _IsSendingUnacknowledgedAction;
    public bool IsSendingUnacknowledgedAction
    {
        get { return _IsSendingUnacknowledgedAction; }
        set { _IsSendingUnacknowledgedAction = value; }
    }

    /// <summary>
    /// Order matters: the "Custom" entry with type 0 goes first, then every known action that can
    /// go to the machine. A repeated call logs a warning but still appends again.
    /// </summary>
    private void InitializeAvailableActions()
    {
        if (AvailableMachineActions.Count > 0)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "Init called although list already had count > 0");
            }
        }
        var action = new ActionMetadata("Custom", "User provided action type and value", string.Empty,
            logEntry => { return string.Empty; }, 0, ActionClass.NotAcknowledged, ActionDirection.ToMachine, false);

        AvailableMachineActions.Add(action);

        var knownActions = KnownActionsMetadata.Values.Where(a => a.Direction == ActionDirection.ToMachine || a.Direction == ActionDirection.BiDirectional);
        AvailableMachineActions.AddRange(knownActions);


        // The indexer throws if this id is missing from KnownActionsMetadata. Going through the
        // property setter also fills CurrentActionType and locks it.
        SelectedMachineAction = KnownActionsMetadata[ClientBackend.MachineIntegration.ActionId.Get(2, ActionClass.NotAcknowledged)]; // Defaulting to "Selected tool id"
    }

    /// <summary>
    /// Accepts "0x"-prefixed hex or plain decimal, for example "0x1A" gives 26 and "26" gives 26.
    /// TrimStart also strips leading zeros, so "0x" alone leaves empty text and fails.
    /// </summary>
    private bool TryParseAction(string str, out int result)
    {
        if (string.IsNullOrEmpty(str))
        {
            result = 0;
            // Empty text is only valid for the manual actions with negative type. In that case
            // result 0 is reported as success.
            if (SelectedMachineAction?.ActionType < 0)
            {
                return true;
            }
            return false;

        }
        if (str.ToLower().StartsWith("0x")
            &&
            int.TryParse(str.TrimStart('0', 'x', 'X'), NumberStyles.HexNumber,
                CultureInfo.CurrentCulture, out result))
        {
            return true;
        }
        if (int.TryParse(str, out result))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Used to block a second acknowledged send while one is in flight.
    /// </summary>
    private bool CanSendAcknowledgedAction()
    {
        return !_IsSendingAcknowledgedAction;
    }

    private bool CanSendUnacknowledgedAction()
    {
        return !_IsSendingUnacknowledgedAction;
    }

    private IEnumerable<Axis> axes => MachineManagerCpc1?.Model?.Axes ?? Array.Empty<Axis>();


    /// <summary>
    /// These three lookups return an empty string when any link in the configuration chain is null.
    /// First throws when no configuration has the given index.
    /// </summary>
    private string GetFeedChannelName(int channelIndex) => MachineManagerCpc1?.MockDataBridge?.Configuration?.SignalLayout?.ToMachineFeedMultiplicatorConfigurations.First(c => c.Index == channelIndex).Name ?? string.Empty;
    private string GetSpeedChannelName(int channelIndex) => MachineManagerCpc1?.MockDataBridge?.Configuration?.SignalLayout?.ToMachineSpeedMultiplicatorConfigurations.First(c => c.Index == channelIndex).Name ?? string.Empty;
    private string GetAuxChannelName(int channelIndex) => MachineManagerCpc1?.MockDataBridge?.Configuration?.SignalLayout?.ToMachineAuxConfigurations.First(c => c.Index == channelIndex).Name ?? string.Empty;

    /// <summary>
    /// The type comes from the selection when it is positive. Otherwise it comes from
    /// CurrentActionType: for example, "Custom" (type 0) with "0x1A" sends 26, while a manual
    /// action with an empty field parses to 0 and is then dropped by the zero check below.
    /// </summary>
    private async Task SendUnacknowledgedActionAsync()
    {
        var actionType = SelectedMachineAction?.ActionType ?? 0;
        if (actionType <= 0 && !TryParseAction(CurrentActionType, out actionType))
        {
            return;
        }

        var actionValue = 0;
        // With no selection, a value is required. An action whose HasValue is false sends value 0.
        if (SelectedMachineAction?.HasValue ?? true)
        {
            if (!TryParseAction(CurrentActionValue, out actionValue))
            {
                return;
            }
        }

        if (actionType == 0)
        {
            return;
        }

        // If no mock bridge is present, nothing is sent and the busy flag stays untouched.
        if (IsMockDataBridgeEnabled)
        {
            IsSendingUnacknowledgedAction = true;
            await MachineManagerCpc1.MockDataBridge.MockUnacknowledgedActionAsync(actionType, actionValue, sendChannel);
            IsSendingUnacknowledgedAction = false;
        }
    }

    /// <summary>
    /// Follows the same resolution steps as SendUnacknowledgedActionAsync, but calls the
    /// acknowledged mock on the bridge and uses its own busy flag, so the two kinds of send do not
    /// block each other.
    /// </summary>
    private async Task SendAcknowledgedActionAsync()
    {
        var actionType = SelectedMachineAction?.ActionType ?? 0;
        if (actionType <= 0 && !TryParseAction(CurrentActionType, out actionType))
        {
            return;
        }

        var actionValue = 0;
        if (SelectedMachineAction?.HasValue ?? true)
        {
            if (!TryParseAction(CurrentActionValue, out actionValue))
            {
                return;
            }
        }

        if (actionType == 0)
        {
            return;
        }

        if (IsMockDataBridgeEnabled)
        {
            IsSendingAcknowledgedAction = true;
            await MachineManagerCpc1.MockDataBridge.MockAcknowledgedActionAsync(actionType, actionValue, sendChannel);
            IsSendingAcknowledgedAction = false;
        }
    }

    public override void Dispose()
    {
        // Mirrors the condition in OnAfterRender, so handlers are only removed when they were
        // added.
        if (bridge != null && bridgeViewer != null)
        {
            bridge.BridgeDataWritten -= bridgeViewer.DataSent;
            bridge.BridgeDataReceived -= bridgeViewer.DataReceived;
        }
        base.Dispose();
    }
    /// <summary>
    /// Raises a notification through NS at the given priority, passing this component as the source
    /// and priority as the format argument.
    /// </summary>
    private void Notify(NotificationPriority priority)
    {
        NS.Notify(this, "title", "message with priority {0}", null, priority, priority);
    }
}
