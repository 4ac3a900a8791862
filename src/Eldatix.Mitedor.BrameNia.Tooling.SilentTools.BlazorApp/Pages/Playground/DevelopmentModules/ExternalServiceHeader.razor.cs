/*
 * Shows an external service's name and a connect button whose label, enabled state and action
 * follow the service's live status. Each status notification is stored in one field and triggers a
 * re-render, and every button property reads that field.
 */
using System.Reactive.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules
    .ExternalConnectivity;

public partial class ExternalServiceHeader : SubscribingComponent
{
    /// <summary>
    /// Keeps its default value when ExternalService is null, because no subscription is made.
    /// </summary>
    private ExternalServiceStatus connectionStatus;

    [Parameter]
    public IExternalService? ExternalService { get; set; }

    private string? Name => ExternalService?.Name;

    private string ConnectButtonText => connectionStatus == ExternalServiceStatus.Connected
        ? (string)R["Button_Disconnect"]
        : connectionStatus == ExternalServiceStatus.Connecting
            ? (string)R["Button_Cancel"]
            : (string)R["Button_Connect"];

    private bool IsConnectButtonDisabled => connectionStatus == ExternalServiceStatus.Error ||
                                            connectionStatus == ExternalServiceStatus.Disabled;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // StartWith emits the current status first, so the button is correct before any change
        // arrives; the subscription ends when the token is cancelled.
        ExternalService?.ConnectionStatusObservable.StartWith(ExternalService.ConnectionStatus)
            .Subscribe(ConnectionStatusOnNext, CancelSubscriptionToken);
    }

    private void ConnectionStatusOnNext(ExternalServiceStatus status)
    {
        connectionStatus = status;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private async Task ConnectButtonClickAsync()
    {
        if (ExternalService is not null)
            if (connectionStatus < ExternalServiceStatus.Connecting)
                await ExternalService.ConnectAsync();
            else
                await ExternalService.DisconnectAsync();
    }
}
