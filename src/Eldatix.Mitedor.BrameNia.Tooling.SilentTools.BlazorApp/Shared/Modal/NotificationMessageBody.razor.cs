/*
 * Handles button clicks on a notification body: a click records this client's scope id as the
 * responder, then runs the button's callback.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

public partial class NotificationMessageBody : ComponentBase
{
    [Parameter]
    public INotification Notification { get; set; } = null!;

    [Inject]
    public ClientScope ClientScope { get; set; } = null!;

    private void ButtonClicked(ButtonConfiguration button)
    {
        // This is set before the callback runs, so the callback can already read who responded.
        Notification.ResponderConnectionId = ClientScope.ScopeId;
        button.Callback?.Invoke();
    }

    [Inject]
    private ILocalizer R { get; set; } = null!;
}
