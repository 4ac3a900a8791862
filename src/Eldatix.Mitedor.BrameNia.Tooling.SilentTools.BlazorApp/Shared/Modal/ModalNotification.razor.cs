/*
 * Shows a notification in a modal and tells the parent when it closes: when the bound Notification
 * raises Closed, the handler detaches itself, fires NotificationClose and re-renders.
 * INotification implementations that are not Notification are never hooked.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

// ReSharper disable RedundantNullableDirective
#nullable enable

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

public partial class ModalNotification : SubscribingComponent
{
    [Parameter] public bool IsActive { get; set; }

    [Parameter] public EventCallback NotificationClose { get; set; }

    [Parameter] public string? CssClass { get; set; }

    [Parameter] public ModalSize ModalSize { get; set; }

    [Parameter] public INotification Notification { get; set; } = null!;

    protected override void OnParametersSet()
    {
        if (Notification is Notification notification)
        {
            // Removing before adding keeps a single subscription when parameters are set again,
            // since removing an unattached handler does nothing.
            notification.Closed -= Notification_Closed;
            notification.Closed += Notification_Closed;
        }

        base.OnParametersSet();
    }

    private void Notification_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is Notification notification)
        {
            // Detaching on the first Closed stops a later raise from firing the callback twice.
            notification.Closed -= Notification_Closed;
        }

        NotificationClose.InvokeAsync();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public override void Dispose()
    {
        if (Notification is Notification notification)
        {
            // Detaching here keeps a later Closed from reaching a disposed component.
            notification.Closed -= Notification_Closed;
        }

        base.Dispose();
    }
}
