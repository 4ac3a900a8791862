/*
 * Builds an edit form for the adapter settings by writing the render tree by hand: an outer grid
 * div wraps an inner div that holds one labelled input per setting. For each setting,
 * BuildRenderTree calls AddTextField or AddNumberField with the current value, a setter lambda and
 * an expression for the same property. Each helper emits a label through AddLabel, an input
 * component bound two-way to that property, and a validation message through AddValidationMessage.
 * Every field sits in its own region, so the helpers can reuse the same small sequence numbers on
 * every call.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

/// <summary>
/// Razor component to configure the Mazak API adapter.
/// </summary>
public class MazakApiAdapterConfiguration : GenericServiceConfig<MazakApiAdapterClient, MazakApiAdapterConfigModel>
{
    /// <summary>
    /// Added with no value to each plain element this class renders itself (the two divs and every
    /// label) so that scoped styles match them; child components such as the inputs do not receive
    /// it.
    /// </summary>
    private const string ScopeAttribute = "b-ikpg9lfcx7";
    /// <summary>
    /// Used only for the first text field; it differs from LabelClass only by lacking the top
    /// margin.
    /// </summary>
    private const string FirstLabelClass = "form-label text-muted ";
    private const string LabelClass = "form-label text-muted mt-3";
    private const string InputClass = "form-control";
    private const string ValidationClass = "invalid-feedback";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mazak-api-adapter-setup-grid");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "gcs-1");
        builder.AddAttribute(5, ScopeAttribute);

        // The sequence given to each helper (6 to 17) numbers that field's region; reusing a
        // number or reordering fields would confuse Blazor's diffing between renders.
        AddTextField(builder, 6, "hostName", "Host name", FirstLabelClass,
            Settings.HostName, value => Settings.HostName = value, () => Settings.HostName);
        AddNumberField(builder, 7, "port", "Port", "57400",
            Settings.Port, value => Settings.Port = value, () => Settings.Port);
        AddTextField(builder, 8, "userName", "User name", LabelClass,
            Settings.UserName, value => Settings.UserName = value, () => Settings.UserName);
        AddTextField(builder, 9, "password", "Password", LabelClass,
            Settings.Password, value => Settings.Password = value, () => Settings.Password);
        AddTextField(builder, 10, "vendorCode", "Vendor code", LabelClass,
            Settings.VendorCode, value => Settings.VendorCode = value, () => Settings.VendorCode);
        AddNumberField(builder, 11, "pollingInterval", "Polling interval (ms)", "1000",
            Settings.PollingInterval, value => Settings.PollingInterval = value, () => Settings.PollingInterval);
        AddNumberField(builder, 12, "maxRetries", "Max number of retries", "3",
            Settings.MaxRetries, value => Settings.MaxRetries = value, () => Settings.MaxRetries);
        AddNumberField(builder, 13, "timeout", "Timeout (s)", "5",
            Settings.Timeout, value => Settings.Timeout = value, () => Settings.Timeout);
        // A null placeholder means no placeholder parameter is emitted for this field.
        AddNumberField(builder, 14, "macroVariablesStartAddress", "Macro variables start address", null,
            Settings.MacroVariablesStartAddress, value => Settings.MacroVariablesStartAddress = value, () => Settings.MacroVariablesStartAddress);
        AddTextField(builder, 15, "heartbeatAppName", "Heartbeat app name", LabelClass,
            Settings.HeartbeatAppName, value => Settings.HeartbeatAppName = value, () => Settings.HeartbeatAppName);
        AddTextField(builder, 16, "heartbeatAppPassword", "Heartbeat app password", LabelClass,
            Settings.HeartbeatAppPassword, value => Settings.HeartbeatAppPassword = value, () => Settings.HeartbeatAppPassword);
        AddNumberField(builder, 17, "heartbeatInterval", "Heartbeat interval (ms)", "1000",
            Settings.HeartbeatInterval, value => Settings.HeartbeatInterval = value, () => Settings.HeartbeatInterval);

        // Closes the inner div first, then the outer grid div, matching the two OpenElement calls.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string label, string labelClass,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        // Numbering restarts inside the region: AddLabel takes 0 to 4, so the input starts at 5.
        builder.OpenRegion(sequence);
        AddLabel(builder, id, label, labelClass);
        builder.OpenComponent<InputText>(5);
        builder.AddComponentParameter(6, "id", id);
        builder.AddComponentParameter(7, "class", InputClass);
        builder.AddComponentParameter(8, "Value", value);
        // Passing this as receiver makes the component re-render after setValue runs, so the new
        // value flows back in as Value.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        // Input components use the expression to identify the field in the cascaded EditContext;
        // the same expression goes to the validation message so both target one field.
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();
        AddValidationMessage(builder, 11, valueExpression);
        builder.CloseRegion();
    }

    private void AddNumberField(RenderTreeBuilder builder, int sequence, string id, string label, string placeholder,
        int? value, Action<int?> setValue, Expression<Func<int?>> valueExpression)
    {
        builder.OpenRegion(sequence);
        AddLabel(builder, id, label, LabelClass);
        builder.OpenComponent<InputNumber<int?>>(5);
        builder.AddComponentParameter(6, "id", id);
        builder.AddComponentParameter(7, "class", InputClass);
        // Skipping sequence 8 is allowed, since numbers only need to increase within the region.
        if (placeholder != null)
        {
            // Parameters the input does not declare, such as placeholder and class, are passed
            // through as attributes on the rendered input element.
            builder.AddComponentParameter(8, "placeholder", placeholder);
        }
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();
        AddValidationMessage(builder, 12, valueExpression);
        builder.CloseRegion();
    }

    /// <summary>
    /// Always uses numbers 0 to 4, so each caller calls it first inside a fresh region and starts
    /// its own numbers at 5.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, string id, string label, string labelClass)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", id);
        builder.AddAttribute(2, "class", labelClass);
        builder.AddAttribute(3, ScopeAttribute);
        builder.AddContent(4, label);
        builder.CloseElement();
    }

    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> valueExpression)
    {
        // A separate region lets this use 0 to 2 without clashing with the caller's label and
        // input numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<TValue>>(0);
        builder.AddComponentParameter(1, "For", valueExpression);
        builder.AddComponentParameter(2, "class", ValidationClass);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
