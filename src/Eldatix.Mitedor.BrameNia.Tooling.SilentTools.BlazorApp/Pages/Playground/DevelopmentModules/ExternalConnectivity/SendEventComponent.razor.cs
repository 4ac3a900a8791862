/*
 * Renders one row for a single send-event function: an enable checkbox, the localized name, the
 * last result, its duration in milliseconds, the local time of the last send, a Send button and a
 * nullable channel index input. OnInitialized subscribes to the function's send events, its
 * updates and the service's enabled state, and every notification only requests a re-render.
 * Clicking Send awaits SendEventAsync with the current channel index. GetIsEnabled gates both the
 * button and the index input.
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

public class SendEventComponent : SubscribingComponent
{
    /// <summary>
    /// Channel passed to SendEventAsync; it stays null until a number is entered, and clearing the
    /// field sets it back to null.
    /// </summary>
    private int? channelIndex;

    [Parameter]
    public SendEventFunction SendEvent { get; set; } = null!;

    [Parameter]
    public IExternalService ExternalService { get; set; } = null!;

    [CascadingParameter(Name = "IsEditing")]
    public bool IsEditing { get; set; }

    /// <summary>
    /// Reads false and drops writes while SendEvent is null.
    /// </summary>
    private bool IsEnabled
    {
        get => SendEvent?.IsEnabled ?? false;
        set
        {
            if (SendEvent is not null)
            {
                SendEvent.IsEnabled = value;
            }
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        SendEvent?.SendEventObservable.Subscribe(OnSendEvent, CancelSubscriptionToken);

        SendEvent?.UpdatedObservable.Subscribe(OnUpdated, CancelSubscriptionToken);

        // StartWith pushes the current service state at once so the first render reflects it; all
        // three subscriptions end via CancelSubscriptionToken.
        ExternalService?.IsEnabledObservable.StartWith(ExternalService.IsEnabled).Subscribe(OnIsEnabled, CancelSubscriptionToken);
    }

    private void OnIsEnabled(bool obj) => InvokeAsyncWithCulture(StateHasChanged);

    private void OnUpdated(System.Reactive.Unit unit) => InvokeAsyncWithCulture(StateHasChanged);

    /// <summary>
    /// The tuple's contents are ignored; the row re-reads Result, Duration and LastSent from
    /// SendEvent when it renders.
    /// </summary>
    private void OnSendEvent((DateTime datetimeUtc, TimeSpan duration, SendEventResult result) tuple) => InvokeAsyncWithCulture(StateHasChanged);

    private async Task ButtonClickAsync()
    {
        if (SendEvent is not null)
        {
            // The re-render runs only after this await completes, so it picks up any state the
            // send changed.
            var result = await SendEvent.SendEventAsync(channelIndex);
        }

        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Same rule as the data stream row: the event must be enabled and supported, and then the
    /// service state decides, with a null service treated as enabled.
    /// </summary>
    private bool GetIsEnabled()
    {
        if ((SendEvent?.IsEnabled ?? false) &&
            SendEvent.IsSupported)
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
        // Follows only the service state and IsEditing, not IsSupported.
        builder.AddComponentParameter(2, "disabled", !(ExternalService?.IsEnabled ?? true) || !IsEditing);
        builder.AddComponentParameter(3, nameof(InputCheckbox.Value), IsEnabled);
        builder.AddComponentParameter(4, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => IsEnabled = value));
        builder.AddComponentParameter(5, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => IsEnabled));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mx-1 " + (SendEvent?.IsSupported ?? false ? "" : "text-muted"));
        builder.AddContent(9, R[SendEvent?.Name ?? string.Empty]);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "mx-1");
        // The cast selects the object overload, so Result is rendered through its string form and
        // a null renders nothing.
        builder.AddContent(13, (object?)SendEvent?.Result);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "mx-1");
        // Shows TotalMilliseconds formatted in the UI culture followed by a separate "ms" piece,
        // so a Duration of 1.5 s shows as 1500ms. A null Duration leaves both pieces empty.
        builder.AddContent(17, SendEvent?.Duration?.TotalMilliseconds.ToString(AppCultureProp.UICulture));
        builder.AddContent(18, SendEvent?.Duration is not null ? "ms" : "");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "mx-1");
        builder.AddContent(22, SendEvent?.LastSent?.ToLocalTime().ToString("T", IAppCulture.PcCulture));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.OpenComponent<Button>(24);
        builder.AddComponentParameter(25, "class", "mx-1 my-1");
        builder.AddComponentParameter(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ButtonClickAsync));
        builder.AddComponentParameter(27, "disabled", !GetIsEnabled());
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(29, "Send")));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n");

        // Disabled under the same rule as the button, so the index can be edited only when a send
        // is possible.
        builder.OpenComponent<InputNumber<int?>>(31);
        builder.AddComponentParameter(32, "class", "ms-1");
        builder.AddComponentParameter(33, "disabled", !GetIsEnabled());
        builder.AddComponentParameter(34, nameof(InputNumber<int?>.Value), channelIndex);
        builder.AddComponentParameter(35, nameof(InputNumber<int?>.ValueChanged), EventCallback.Factory.Create<int?>(this, value => channelIndex = value));
        builder.AddComponentParameter(36, nameof(InputNumber<int?>.ValueExpression), (Expression<Func<int?>>)(() => channelIndex));
        builder.CloseComponent();
    }
}
