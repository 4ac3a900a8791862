/*
 * Renders one row for a receive action: an enable checkbox, the action's name (muted when
 * unsupported), the text from GetValueString, the local time of the last receipt and the channel
 * index. OnInitialized subscribes to the action's update stream and to the external service's
 * enabled state. Each notification only requests a re-render, so BuildRenderTree reads every shown
 * value fresh from ReceiveAction and ExternalService. ReceiveActionsViewer creates this component
 * when a function's runtime type has exactly one generic argument.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public partial class ReceiveActionComponent<T> : SubscribingComponent
{
    /// <summary>
    /// Reads false and ignores writes while no ReceiveAction is bound, so the checkbox binding
    /// needs no null check of its own.
    /// </summary>
    private bool IsEnabled
    {
        get => ReceiveAction?.IsEnabled ?? false;
        set
        {
            if (ReceiveAction != null)
                ReceiveAction.IsEnabled = value;
        }
    }

    [Parameter] 
    public ReceiveAction<T>? ReceiveAction { get; set; }
    
    [Parameter]
    public IExternalService? ExternalService { get; set; }
    
    [CascadingParameter(Name = "IsEditing")]
    public bool IsEditing { get; set; }
    
    protected override void OnInitialized()
    {
        ReceiveAction?.UpdatedObservable.Subscribe(OnUpdated, CancelSubscriptionToken);
        // StartWith emits the current IsEnabled first, so a render is requested at once, before
        // the service reports any change; both subscriptions end when CancelSubscriptionToken is
        // cancelled.
        ExternalService?.IsEnabledObservable.StartWith(ExternalService.IsEnabled).Subscribe(OnIsEnabled, CancelSubscriptionToken);
    }

    private void OnIsEnabled(bool obj)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void OnUpdated(Unit _)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InputCheckbox>(0);
        builder.AddComponentParameter(1, "class", "me-1 form-check-input ");
        // Disabled when the service is present and switched off, or when not editing; with no
        // service only IsEditing counts, e.g. a null service with IsEditing true gives !(true) ||
        // false, an enabled box.
        builder.AddComponentParameter(2, "disabled", !(ExternalService?.IsEnabled ?? true) || !IsEditing);
        builder.AddComponentParameter(3, nameof(InputCheckbox.Value), IsEnabled);
        builder.AddComponentParameter(4, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => IsEnabled = value));
        builder.AddComponentParameter(5, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => IsEnabled));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "me-1 " + ((ReceiveAction?.IsSupported ?? false) ? "" : "text-muted"));
        builder.AddContent(10, (string)R[ReceiveAction?.Name ?? string.Empty]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "mx-1");
        builder.AddContent(15, GetValueString());
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "mx-1");
        // Long time pattern in local time; with no receipt yet, or no action, the span stays
        // empty.
        builder.AddContent(20, ReceiveAction?.LastReceived?.ToLocalTime().ToString("T", IAppCulture.PcCulture));
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "ms-1");
        builder.AddContent(25, ReceiveAction?.ChannelIndex);
        builder.CloseElement();
    }
}
