/*
 * Re-renders the component whenever the supplied external service reports a connection status
 * change.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules
    .ExternalConnectivity;

public partial class ExternalServiceContainer : SubscribingComponent
{
    [Parameter]
    public IExternalService? ExternalService { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The emitted status value is ignored, since each notification only triggers a re-render.
        // When ExternalService is null, nothing is subscribed. The base class's
        // CancelSubscriptionToken is passed along with the callback.
        ExternalService?.ConnectionStatusObservable.Subscribe(_ => InvokeAsyncWithCulture(StateHasChanged),
            CancelSubscriptionToken);
    }
}
