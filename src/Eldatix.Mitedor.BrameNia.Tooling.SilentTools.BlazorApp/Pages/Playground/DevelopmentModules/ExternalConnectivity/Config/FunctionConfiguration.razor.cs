/*
 * Renders one configuration row for an external function: an enabled checkbox, then a second
 * control chosen by the function's classification, then the localized name with an optional id
 * suffix. Each input reads and writes the shared ConfigModel through a property on this class.
 * Each property keys its dictionary entry by Function.Id and falls back to a default when there is
 * no model, no id or no stored entry. Every write also notifies EditContext on the whole
 * dictionary field, so validation and change tracking see the edit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common.Localization;
using System;
using System.Linq.Expressions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;
public class FunctionConfiguration : ComponentBase
{
    [Inject]
    private ILocalizer R { get; set; }

    [Parameter]
    public required IExternalFunction Function { get; set; }

    [Parameter]
    public IConfigModel ConfigModel { get; set; }

    [Parameter]
    public Microsoft.AspNetCore.Components.Forms.EditContext EditContext { get; set; }

    private string GetDisplayId()
    {
        // For Id "p7" and Name "Pump" this returns " (p7)"; when Id equals Name it returns an
        // empty string, so the id is not shown twice.
        return Function.Id != Function.Name ? $" ({Function.Id})" : string.Empty;
    }

    public bool IsEnabled
    {
        get
        {
            // A stored entry overrides the function's own IsEnabled default; a missing entry keeps
            // that default.
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id) && ConfigModel.EnabledFunctions.TryGetValue(Function.Id, out var value)) return value;
            return Function.IsEnabled;
        }
        set
        {
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id))
            {
                ConfigModel.EnabledFunctions[Function.Id] = value;
                // The notification names the whole dictionary field, because a single entry is not
                // a field EditContext can track.
                EditContext?.NotifyFieldChanged(EditContext.Field(nameof(ConfigModel.EnabledFunctions)));
            }
        }
    }

    public bool IsRecordingEnabled
    {
        get
        {
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id) && ConfigModel.EnabledRecordings.TryGetValue(Function.Id, out var value)) return value;
            // Without a stored entry, recording counts as off.
            return false;
        }
        set
        {
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id))
            {
                ConfigModel.EnabledRecordings[Function.Id] = value;
                EditContext?.NotifyFieldChanged(EditContext.Field(nameof(ConfigModel.EnabledRecordings)));
            }
        }
    }

    public int SendDataMinimumPeriodBetweenUpdates
    {
        get
        {
            // Stored as a TimeSpan but shown as whole milliseconds; the cast truncates, so 1.7 ms
            // reads back as 1, and a missing entry reads as 0.
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id) && ConfigModel.SendDataMinimumPeriodBetweenUpdates.TryGetValue(Function.Id, out var value)) return (int)value.TotalMilliseconds;
            return 0;
        }
        set
        {
            if (ConfigModel != null && !string.IsNullOrEmpty(Function.Id))
            {
                ConfigModel.SendDataMinimumPeriodBetweenUpdates[Function.Id] = TimeSpan.FromMilliseconds(value);
                EditContext?.NotifyFieldChanged(EditContext.Field(nameof(ConfigModel.SendDataMinimumPeriodBetweenUpdates)));
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay constant per source position for render diffing; the switch
        // branches use separate ranges (9–18 in AddRecordingCheckbox, 39–48 below), so changes
        // must keep them unique.
        builder.OpenComponent<TooltipWrapper>(0);
        builder.AddComponentParameter(1, "Tooltip", "Enabled");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(3);
            content.AddComponentParameter(4, "class", "me-1 form-check-input ");
            content.AddComponentParameter(5, "disabled", !Function.IsSupported);
            content.AddComponentParameter(6, "Value", IsEnabled);
            // Routing ValueChanged through the property setter updates ConfigModel and notifies
            // EditContext; ValueExpression is required by InputBase-derived inputs.
            content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => IsEnabled = value));
            content.AddComponentParameter(8, "ValueExpression", (Expression<Func<bool>>)(() => IsEnabled));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // Any classification not listed here gets no second control.
        switch (Function.Classification)
        {
            case ExternalFunctionClassification.ReceiveDataStream:
            case ExternalFunctionClassification.Receive:
            case ExternalFunctionClassification.Send:
                AddRecordingCheckbox(builder);
                break;
            case ExternalFunctionClassification.SendDataStream:
                // Emits an empty div before the number input, mirroring the empty div that
                // AddRecordingCheckbox emits after its checkbox.
                builder.AddMarkupContent(39, "<div></div>\n        ");
                builder.OpenComponent<TooltipWrapper>(40);
                builder.AddComponentParameter(41, "Tooltip", "Milliseconds between updates (minimum)");
                builder.AddAttribute(42, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputNumber<int>>(43);
                    content.AddComponentParameter(44, "style", "width: 100%");
                    content.AddComponentParameter(45, "disabled", !Function.IsSupported);
                    content.AddComponentParameter(46, "Value", SendDataMinimumPeriodBetweenUpdates);
                    content.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<int>(this, value => SendDataMinimumPeriodBetweenUpdates = value));
                    content.AddComponentParameter(48, "ValueExpression", (Expression<Func<int>>)(() => SendDataMinimumPeriodBetweenUpdates));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                break;
        }

        builder.OpenElement(49, "span");
        // Unsupported functions get a muted label, matching their disabled inputs.
        builder.AddAttribute(50, "class", "ms-1 " + (Function.IsSupported ? "" : "text-muted"));
        // A null name is looked up under the key "<NoName>".
        builder.AddContent(51, (string)R[Function.Name ?? "<NoName>"]);
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "text-muted");
        // The id suffix sits in a nested muted span inside the label.
        builder.AddContent(54, GetDisplayId());
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes into the caller's builder with sequence numbers 9–18.
    /// </summary>
    private void AddRecordingCheckbox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TooltipWrapper>(9);
        builder.AddComponentParameter(10, "Tooltip", "Recording Enabled");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(12);
            content.AddComponentParameter(13, "class", "mx-1 form-check-input ");
            content.AddComponentParameter(14, "disabled", !Function.IsSupported);
            content.AddComponentParameter(15, "Value", IsRecordingEnabled);
            content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => IsRecordingEnabled = value));
            content.AddComponentParameter(17, "ValueExpression", (Expression<Func<bool>>)(() => IsRecordingEnabled));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n        <div></div>");
    }
}
