/*
 * Renders one row for a single outgoing data stream: a checkbox that toggles the stream's
 * IsEnabled flag, the localized name, the current value and the local time of the last send. When
 * manual sending is on, the row also gets an input and a Send button. Only double and bool streams
 * get an input, and their values live in two private fields that OnParametersSet seeds from
 * LastValue and ButtonClickAsync hands to Send. OnInitialized subscribes to the stream's updates
 * and the service's enabled state, and each notification only requests a re-render. GetIsEnabled
 * gates the manual input and button, while the enable checkbox follows the service state and
 * IsEditing.
 */
using System.Linq.Expressions;
using System.Reactive.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public partial class SendDataStreamComponent<T> : SubscribingComponent
{
    /// <summary>
    /// Editable value for manual sends when T is double; other types leave it untouched.
    /// </summary>
    private double valueToSendDouble;

    private bool valueToSendBool;

    [Parameter]
    public SendDataInfo<T> SendData { get; set; } = null!;

    [Parameter]
    public IExternalService ExternalService { get; set; } = null!;

    [Parameter]
    public bool? IsManualSendEnabled { get; set; }

    [CascadingParameter(Name = "IsEditing")]
    public bool IsEditing { get; set; }

    /// <summary>
    /// Binding target for the enable checkbox; it reads false and drops writes while SendData is
    /// null, so a missing stream never throws here.
    /// </summary>
    private bool IsEnabled
    {
        get => SendData?.IsEnabled ?? false;
        set
        {
            if (SendData is not null)
            {
                SendData.IsEnabled = value;
            }
        }
    }

    protected override void OnParametersSet()
    {
        if (SendData is not null)
        {
            // Pattern matching on the closed generic type picks the field, and for any T other
            // than double or bool neither field is touched. This runs on every parameter set, so
            // an unsent edit is replaced by LastValue whenever the parent passes parameters again.
            if (SendData is SendDataInfo<double> sendDataAsDouble)
            {
                valueToSendDouble = sendDataAsDouble.LastValue;
            }
            else if (SendData is SendDataInfo<bool> sendDataAsBool)
            {
                valueToSendBool = sendDataAsBool.LastValue;
            }
        }

        base.OnParametersSet();
    }

    protected override void OnInitialized()
    {
        SendData?.UpdatedObservable.Subscribe(OnUpdated, CancelSubscriptionToken);

        // StartWith emits the service's current IsEnabled right away, so a render is queued on
        // subscribe instead of waiting for the first change. Both subscriptions end through
        // CancelSubscriptionToken from the base class.
        ExternalService?.IsEnabledObservable.StartWith(ExternalService.IsEnabled).Subscribe(OnIsEnabled, CancelSubscriptionToken);
    }


    private void OnIsEnabled(bool obj) => InvokeAsyncWithCulture(StateHasChanged);

    private void OnUpdated(System.Reactive.Unit _) => InvokeAsyncWithCulture(StateHasChanged);

    private async Task ButtonClickAsync()
    {
        if (SendData is SendDataInfo<double> sendDataAsDouble)
        {
            // Sends the locally edited value rather than LastValue; the render that follows shows
            // whatever the stream reports afterwards.
            sendDataAsDouble.Send(valueToSendDouble);
        }
        else if (SendData is SendDataInfo<bool> sendDataAsBool)
        {
            sendDataAsBool.Send(valueToSendBool);
        }

        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Gates the manual input and Send button. It returns true only if the stream is enabled and
    /// supported, and then follows the service, where a null service counts as enabled. Example:
    /// enabled and supported with ExternalService.IsEnabled false gives false, and with no
    /// ExternalService it gives true.
    /// </summary>
    private bool GetIsEnabled()
    {
        if ((SendData?.IsEnabled ?? false) &&
            (SendData.IsSupported))
        {
            return ExternalService?.IsEnabled ?? true;
        }
        else
        {
            return false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InputCheckbox>(0);
        builder.AddComponentParameter(1, "class", "me-1 form-check-input ");
        // Locked when a service exists and is disabled, or when IsEditing is not true. Unlike
        // GetIsEnabled this ignores IsSupported, so an unsupported stream can still be toggled
        // while editing.
        builder.AddComponentParameter(2, "disabled", !(ExternalService?.IsEnabled ?? true) || !IsEditing);
        builder.AddComponentParameter(3, nameof(InputCheckbox.Value), IsEnabled);
        builder.AddComponentParameter(4, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => IsEnabled = value));
        builder.AddComponentParameter(5, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => IsEnabled));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "span");
        // An unsupported stream keeps its name but is greyed out; a null name is looked up as an
        // empty key.
        builder.AddAttribute(8, "class", "mx-1 " + (SendData?.IsSupported ?? false ? "" : "text-muted"));
        builder.AddContent(10, R[SendData?.Name ?? string.Empty]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "mx-1 text-end");
        builder.AddContent(15, GetValueString());
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "span");
        // Drops the end margin when no manual controls follow this cell.
        builder.AddAttribute(18, "class", IsManualSendEnabled == true ? "mx-1" : "ms-1");
        // A null LastSent renders nothing; otherwise the value is converted to local time and
        // shown in the long time pattern ("T") of PcCulture.
        builder.AddContent(20, SendData?.LastSent?.ToLocalTime().ToString("T", IAppCulture.PcCulture));
        builder.CloseElement();

        if (IsManualSendEnabled == true)
        {
            if (SendData is SendDataInfo<double>)
            {
                builder.OpenComponent<InputNumber<double>>(21);
                builder.AddComponentParameter(22, "class", "mx-1");
                builder.AddComponentParameter(23, "disabled", !GetIsEnabled());
                builder.AddComponentParameter(24, nameof(InputNumber<double>.Value), valueToSendDouble);
                builder.AddComponentParameter(25, nameof(InputNumber<double>.ValueChanged), EventCallback.Factory.Create<double>(this, value => valueToSendDouble = value));
                builder.AddComponentParameter(26, nameof(InputNumber<double>.ValueExpression), (Expression<Func<double>>)(() => valueToSendDouble));
                builder.CloseComponent();
            }
            else if (SendData is SendDataInfo<bool>)
            {
                builder.OpenComponent<InputCheckbox>(27);
                builder.AddComponentParameter(28, "class", "mx-1 form-check-input ");
                builder.AddComponentParameter(29, "disabled", !GetIsEnabled());
                builder.AddComponentParameter(30, nameof(InputCheckbox.Value), valueToSendBool);
                builder.AddComponentParameter(31, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => valueToSendBool = value));
                builder.AddComponentParameter(32, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => valueToSendBool));
                builder.CloseComponent();
            }
            else
            {
                // A stream of another type still gets a Send button, but ButtonClickAsync matches
                // neither branch for it and only re-renders.
                builder.AddMarkupContent(33, "<span class=\"text-muted mx-1\">Unsupported type</span>");
            }

            builder.OpenComponent<Button>(34);
            builder.AddComponentParameter(35, "class", "ms-1 my-1");
            builder.AddComponentParameter(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ButtonClickAsync));
            builder.AddComponentParameter(37, "disabled", !GetIsEnabled());
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(39, "Send")));
            builder.CloseComponent();
            return;
        }

        // Two empty spans take the place of the input and button, so both modes emit six cells per
        // stream for the parent's grid.
        builder.AddMarkupContent(40, "<span></span>\n    <span></span>");
    }
}
