/*
 * A Blazor playground page that lets a user add, edit, remove, import and export external
 * connectivity services, toggle their mock behaviour and start or stop the reconnect watchdog. On
 * initialization it hooks the service collection's change event and builds a set of subscriptions
 * to each mock service's update and connection-status streams, so the page re-renders when they
 * fire. That subscription set is shared state: it is thrown away and rebuilt on every collection
 * change and disposed, together with the event hook, when the page is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mock;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

/// <summary>
/// Playground page for connectivity with external devices such as machines (CNC).
/// </summary>
[Route("/playground/externalconnectivity/machine")]
public partial class MachinePlaygroundPage : SubscribingComponent, IDisposable
{
    // To detect redundant calls
    private bool disposedValue;

    /// <summary>
    /// Chooses which service type AddService creates; the empty default, or any value not matched
    /// there, makes AddService add nothing.
    /// </summary>
    private string serviceName = "";

    [Inject] private ISendDataStream SendDataStream { get; set; }
    [Inject] private IReceiveStatus ReceiveStatus { get; set; }
    [Inject] private ISendControl SendControl { get; set; }
    [Inject] private ISendStatus SendStatus { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private IReceiveToolIndex ReceiveToolIndex { get; set; }
    [Inject] private ISendEvent SendEvent { get; set; }
    [Inject] private IReceiveAction ReceiveAction { get; set; }
    [Inject] private IReceiveDataStream ReceiveDataStream { get; set; }
    [Inject] private IExternalConnectivity ExternalConnectivity { get; set; }
    /// <summary>
    /// Resolved by the "Scoped" key rather than by type alone, and passed to the import and export
    /// calls.
    /// </summary>
    [Inject(Key = "Scoped")] public required INotificationService ScopedNotificationService { get; set; }
    [Inject] public required ISettingsManager SettingsManager { get; set; }
    [Inject] public required ConfigurationExportImport ConfigurationExportImport { get; set; }

    private bool isEditingExternalServices;

    private ModalGeneric editExternalServiceModal;
    /// <summary>
    /// Holds every subscription made by DisposeAndSubscribeMockConnectivity, so the whole set can
    /// be dropped in one Dispose call.
    /// </summary>
    private CompositeDisposable mockConnectivitySubscriptions;

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The hook is made only when the collection raises change notifications; otherwise mock
        // subscriptions are built once here and never refreshed.
        if (ExternalConnectivity.ExternalServices is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged += ExternalServices_CollectionChanged;
        }

        DisposeAndSubscribeMockConnectivity();
    }

    private void ExternalServices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Resubscribing first drops observables of removed services and picks up added ones before
        // the re-render is queued.
        DisposeAndSubscribeMockConnectivity();
        // The re-render goes through InvokeAsyncWithCulture rather than calling StateHasChanged
        // directly, because the collection event is raised by the connectivity service rather than
        // by the page.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void DisposeAndSubscribeMockConnectivity()
    {
        // Disposing the old set before building a new one prevents duplicates: with two mock
        // services and a third added, three update subscriptions remain instead of five.
        mockConnectivitySubscriptions?.Dispose();
        mockConnectivitySubscriptions = new CompositeDisposable();
        foreach (IMockConnectivity mockConnectivity in ExternalConnectivity.ExternalServices.OfType<IMockConnectivity>())
        {
            mockConnectivitySubscriptions.Add(mockConnectivity.MockUpdatedObservable.Subscribe(_ => InvokeAsyncWithCulture(StateHasChanged)));
            // A connection-status subscription is added only for mocks that are also external
            // services, so such a service contributes two subscriptions.
            if (mockConnectivity is IExternalService externalService)
            {
                mockConnectivitySubscriptions.Add(externalService.ConnectionStatusObservable.Subscribe(_ => InvokeAsyncWithCulture(
                    StateHasChanged)));
            }
        }
    }

    private static void ToggleMockConnectivity(IMockConnectivity mockConnectivity)
    {
        // When no mock is available the call does nothing; otherwise IsMockRunning decides between
        // stop and start.
        if (mockConnectivity.IsMockAvailable)
        {
            if (mockConnectivity.IsMockRunning)
            {
                mockConnectivity.StopMockFunctionality();
            }
            else
            {
                mockConnectivity.StartMockFunctionality();
            }
        }
    }

    #region Dispose/Display

    /// <inheritdoc/>
    protected virtual void Dispose(bool disposing)
    {
        // The flag makes a second Dispose call a no-op, so subscriptions are not disposed again
        // and base.Dispose is not called twice.
        if (!disposedValue)
        {
            if (disposing)
            {
                mockConnectivitySubscriptions?.Dispose();
                if (ExternalConnectivity.ExternalServices is INotifyCollectionChanged collectionChanged)
                {
                    collectionChanged.CollectionChanged -= ExternalServices_CollectionChanged;
                }
                // The base cleanup runs only on the disposing path, after this page's own
                // subscriptions and event hook are released.
                base.Dispose();
            }

            disposedValue = true;
        }
    }

    private void AddService()
    {
        // Each case builds its instance with ActivatorUtilities, which fills constructor
        // parameters from ServiceProvider, so the service type itself need not be registered.
        switch (serviceName)
        {
            case "cpc1":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MachineManagerCpc1>(ServiceProvider));
                break;
            case "cpc2":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MachineManagerCpc2>(ServiceProvider));
                break;
            case "mock":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MockExternalService>(ServiceProvider));
                break;
            case "mqtt":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MqttClient>(ServiceProvider));
                break;
            case "remote":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<RemoteApiClient>(ServiceProvider));
                break;
            case "mazakApi":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MazakApiAdapterClient>(ServiceProvider));
                break;
            case "mazakPms":
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MazakMachineManagerPms>(ServiceProvider));
                break;
        }
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion  //Dispose/Display

    #region HandleEvents

    private void EditExternalServices()
    {
        // Each call flips edit mode, so the same control both enters and leaves it.
        isEditingExternalServices = !isEditingExternalServices;
    }

    private async Task RemoveServiceAsync(IExternalService externalService)
    {
        // Removal waits for the disconnect; if DisconnectAsync throws, the service stays in the
        // collection.
        await externalService.DisconnectAsync();
        ExternalConnectivity.RemoveService(externalService);
    }

    private IExternalService currentEditingExternalService;
    private void EditService(IExternalService externalService)
    {
        // The service is stored before the modal is activated; if the modal reference is still
        // null, only the field is set.
        currentEditingExternalService = externalService;
        editExternalServiceModal?.Activate();
    }

    private void EditDone()
    {
        // The modal is closed before the field is cleared, so the edited service stays set until
        // the close call returns.
        editExternalServiceModal?.Close();
        currentEditingExternalService = null;
    }

    /// <summary>
    /// IsWatchdogRunning decides the direction, so repeated calls alternate between start and stop.
    /// </summary>
    private void ToggleExternalServiceWatchdog()
    {
        // The external connectivity watchdog checks all external services if they need to be reconnected
        if (ExternalConnectivity.IsWatchdogRunning)
        {
            ExternalConnectivity.StopWatchdog();
        }
        else
        {
            ExternalConnectivity.StartWatchdog();
        }
    }

    #endregion //HandleEvents

    #region Export/Import

    private async Task ImportExternalServiceFromFileAsync()
    {
        // The import is given the connectivity instance along with the scoped notification
        // service.
        await ConfigurationExportImport.ImportExternalServicesAsync(ScopedNotificationService, ExternalConnectivity);
    }

    private async Task ExportConfigurationAsync(params IExternalService[] externalServices)
    {
        // Staging must come before the export, which writes out whatever was staged; the params
        // array lets one service or many be exported.
        await ConfigurationExportImport.StageExternalServicesAsync(ScopedNotificationService, externalServices);
        await ConfigurationExportImport.ExportStagedFilesAsync();
    }

    private async Task ExportAllExternalServiceAsync()
    {
        // ToArray takes a snapshot, so collection changes during the awaited export do not alter
        // which services are exported.
        await ExportConfigurationAsync(ExternalConnectivity.ExternalServices.ToArray());
    }

    #endregion
}
