/*
 * Re-renders when a progress notification or any of its progress entries reports a change. It
 * subscribes when parameters are set and unsubscribes on disposal.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

public partial class NotificationProgressBody : SubscribingComponent
{
    [Parameter]
    public NotificationProgress Notification { get; set; } = null!;

    protected override void OnParametersSet()
    {
        Notification.ProgressChanged += Updated;
        foreach (var info in Notification.ProgressInfos)
        {
            info.Updated += Updated;
        }

        base.OnParametersSet();
    }

    private void Updated(object? sender, EventArgs e)
    {
        // Each change schedules StateHasChanged through the base helper rather than calling it
        // directly.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public override void Dispose()
    {
        Notification.ProgressChanged -= Updated;
        // This mirrors the subscription loop and detaches from the entries present at disposal.
        foreach (var info in Notification.ProgressInfos)
        {
            info.Updated -= Updated;
        }

        base.Dispose();
    }
}
