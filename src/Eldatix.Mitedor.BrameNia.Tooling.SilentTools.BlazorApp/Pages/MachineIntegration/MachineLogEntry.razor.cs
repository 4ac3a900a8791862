/*
 * Renders one machine log entry as a table row with a status icon and tooltip, an action
 * description, a from/to direction pair, the action type in hex, the action value and the local
 * start time. OnParametersSet derives the display strings from Item on every parameter pass, and
 * BuildRenderTree reads those fields plus Item directly. All user-facing text except fixed icon
 * names is looked up through R by key, either on its own or formatted with arguments in GetText.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using static Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration.KnownActions;
using Eldatix.Mitedor.Common.Localization;
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration;

public class MachineLogEntry : SubscribingComponent
{
    /// <summary>
    /// If Item.Status or Item.Direction falls outside the cases handled below, the matching fields
    /// keep their earlier values, which are empty on a fresh instance.
    /// </summary>
    private string symbolClass = string.Empty;
    private string symbol = string.Empty;
    private string actionName = string.Empty;
    private string directionSymbolFrom = string.Empty;
    private string directionSymbolTo = string.Empty;
    private string statusString = string.Empty; // for accessibility - must include this as a screen reader will not recognize the status from the symbol

    [Parameter]
    public LogEntry Item { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per source position, which lets render diffing
        // match elements between renders; they must stay unique and in source order.
        builder.OpenElement(0, "tr");

        // Status symbol with tooltip
        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "scope", "row");
        builder.AddAttribute(3, "class", "text-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "position-relative");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "material-icons status " + symbolClass);
        builder.AddContent(8, symbol);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "tooltip bs-tooltip-top position-absolute");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tooltip-inner");
        // The text tooltip gives a screen reader the status that the icon alone would not convey.
        builder.AddContent(13, statusString);
        builder.CloseElement();
        builder.AddMarkupContent(14, "<div class=\"tooltip-arrow justify-self-center\"></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Action description
        builder.OpenElement(15, "td");
        builder.AddContent(16, actionName);
        builder.CloseElement();

        // Direction
        builder.OpenElement(17, "td");
        builder.AddAttribute(18, "class", "text-center");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "material-icons md-24");
        builder.AddContent(21, directionSymbolFrom);
        builder.CloseElement();
        builder.AddMarkupContent(22, "<span class=\"material-icons md-24\">arrow_right_alt</span>");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "material-icons md-24");
        builder.AddContent(25, directionSymbolTo);
        builder.CloseElement();
        builder.CloseElement();

        // Action type
        builder.OpenElement(26, "td");
        builder.AddAttribute(27, "class", "text-center");
        builder.AddContent(28, "0x");
        // "X8" pads to at least eight uppercase hex digits, so an ActionType of 255 shows as
        // 0x000000FF.
        builder.AddContent(29, Item.ActionType.ToString("X8"));
        builder.CloseElement();

        // Action value
        builder.OpenElement(30, "td");
        builder.AddAttribute(31, "class", "text-center");
        builder.AddContent(32, Item.ActionValue);
        builder.CloseElement();

        // Time
        builder.OpenElement(33, "td");
        // Start is converted to local time and printed with the "G" pattern (short date plus long
        // time) of IAppCulture.PcCulture.
        builder.AddContent(34, Item.Start.ToLocalTime().ToString("G", IAppCulture.PcCulture));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Maps the status to a link colour class, an icon name and a text string; InProgress uses
        // no colour class.
        switch (Item.Status)
        {
            case EventStatus.NotSet: // Unknown
                symbolClass = "link-secondary";
                symbol = "remove_circle_outline";
                statusString = R["EventStatus_NotSet"].Value;
                break;

            case EventStatus.Success:
                symbolClass = "link-success";
                symbol = "check_circle_outline";
                statusString = R["EventStatus_Success"].Value;
                break;

            case EventStatus.Failure:
                symbolClass = "link-danger";
                symbol = "highlight_off";
                statusString = R["EventStatus_Failure"].Value;
                break;

            case EventStatus.InProgress:
                symbolClass = "";
                symbol = "loop";
                statusString = R["EventStatus_InProgress"].Value;
                break;
        }

        switch (Item.Direction)
        {
            case ActionDirection.FromMachine:
                directionSymbolFrom = "machine"; directionSymbolTo = "bramenia"; break;
            case ActionDirection.ToMachine:
                directionSymbolFrom = "bramenia"; directionSymbolTo = "machine"; break;
        }

        // Computed before the system-error check, but only used by the known-actions lookup
        // further down.
        ActionId actionId = ActionId.Get(Item.ActionType, Item.ActionClass);
        // System error entries reuse ActionType as a code, where -2 is a log database reset and -1
        // a log database backup. They skip the known-actions lookup entirely, so
        // base.OnParametersSet has to be called before this early return as well.
        if (Item.EventType == EventType.SystemError)
        {
            switch (Item.ActionType)
            {
                case -2:
                    actionName = R["LogEventDescription_LogDbReset"].Value;
                    break;
                case -1:
                    actionName = R["LogEventDescription_LogDbBackup"].Value;
                    break;
                default: // Unknown
                    actionName = R["Unknown System Error"].Value;
                    break;
            }
            base.OnParametersSet();
            return;
        }

        // For a known action, LogEntryText(Item) picks the message key, which GetText formats with
        // the value and unit as arguments.
        if (KnownActionsMetadata.TryGetValue(actionId, out var action))
        {
            actionName = GetText(action.LogEntryText(Item), Item.ActionValue, Item.Unit);
        }
        else
        {
            // Unknown actions get a generic description chosen by acknowledgement class; any other
            // class leaves the description empty.
            switch (Item.ActionClass)
            {
                case ActionClass.NotAcknowledged:
                    actionName = R["LogEventDescription_UnknownUnacknowledgedActionReceived"].Value;
                    break;
                case ActionClass.Acknowledged:
                    actionName = R["LogEventDescription_UnknownAcknowledgedActionReceived"].Value;
                    break;
                default: // Unknown
                    actionName = "";
                    break;
            }
        }
        base.OnParametersSet();
    }

    /// <summary>
    /// Each string argument is treated as a key and replaced by its looked-up text, while other
    /// arguments pass through unchanged; the message is then looked up with the resulting array. A
    /// string ActionValue or Unit is therefore looked up too, not shown raw.
    /// </summary>
    private string GetText(string message, params object[] arguments)
    {
        var args = arguments.Select(arg => arg is string key ? R[key].Value : arg).ToArray();
        return R[message, args];
    }
}
