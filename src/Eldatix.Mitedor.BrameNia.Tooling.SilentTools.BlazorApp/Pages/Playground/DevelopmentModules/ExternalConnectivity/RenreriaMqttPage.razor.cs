/*
 * Renders a hand-built Blazor page for managing the external services held by
 * ExternalConnectivity. Users can add MQTT clients, import services from a file, edit or remove
 * services, and toggle mock functionality. The page also exports a chosen recording to Excel and
 * views the receive and send data streams. ExternalConnectivity.ExternalServices is the shared
 * state: when that collection signals a change, the mock subscriptions are rebuilt and the page
 * re-renders, and every mock or connection-status update also re-renders it. Editing goes
 * EditService, then the captured modal, then EditDone; exporting goes ReportListModal.OnSelect,
 * which sets the cut file path, then ExportExcel, which reads and exports it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

[Route("/playground/externalconnectivity/renreria-mqtt")]
public class RenreriaMqttPage : SubscribingComponent, IDisposable
{
    /// <summary>
    /// Guards Dispose(bool) so unsubscribing and base.Dispose run at most once.
    /// </summary>
    private bool disposedValue;
    /// <summary>
    /// Flipped by the External services tile's edit event; cascaded as "IsEditing" and switches
    /// BuildExternalServices between the read-only and editing layouts.
    /// </summary>
    private bool isEditingExternalServices;
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the first render;
    /// callers use ?. for that reason.
    /// </summary>
    private ModalGeneric? editExternalServiceModal;
    /// <summary>
    /// Holds the subscriptions for the current set of mock services; replaced as a whole rather
    /// than patched whenever the service collection changes.
    /// </summary>
    private CompositeDisposable? mockConnectivitySubscriptions;
    /// <summary>
    /// Passed to ExternalServiceConfiguration inside the edit modal and used as that component's
    /// key, so switching to another service builds a fresh configuration component.
    /// </summary>
    private IExternalService? currentEditingExternalService;
    /// <summary>
    /// Overwritten by each export with the contents read from the selected cut file.
    /// </summary>
    private BrameNiaDataModel? dataModel;
    private int rawDataExportMode;
    /// <summary>
    /// Flipped by the "Use raw timestamps" toggle and handed to ExcelExport.
    /// </summary>
    private bool useRawTimestamps;
    private ReportListModal selectReportModal = null!;
    /// <summary>
    /// Its Name is shown in the export tile and chooses the select button's icon.
    /// </summary>
    private RecordingIndex? activeRecordingIndex;
    /// <summary>
    /// Starts as null despite the null! initializer, so ExportExcel's null check skips exporting
    /// until a recording with a non-null Path has been selected.
    /// </summary>
    private string currentRecordingCutFilePath = null!;

    [Inject]
    private ISendDataStream SendDataStream { get; set; } = null!;

    [Inject]
    private IReceiveStatus ReceiveStatus { get; set; } = null!;

    [Inject]
    private ISendControl SendControl { get; set; } = null!;

    [Inject]
    private ISendStatus SendStatus { get; set; } = null!;

    /// <summary>
    /// Used by ActivatorUtilities to resolve the constructor dependencies of new MqttClient
    /// instances.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject]
    private IReceiveToolIndex ReceiveToolIndex { get; set; } = null!;

    [Inject]
    private ISendEvent SendEvent { get; set; } = null!;

    [Inject]
    private IReceiveAction ReceiveAction { get; set; } = null!;

    [Inject]
    private IReceiveDataStream ReceiveDataStream { get; set; } = null!;

    [Inject]
    private IExternalConnectivity ExternalConnectivity { get; set; } = null!;

    /// <summary>
    /// Resolved by the "Scoped" key; passed to the Excel export and the configuration import for
    /// their notifications.
    /// </summary>
    [Inject(Key = "Scoped")]
    public required INotificationService ScopedNotificationService { get; set; }

    /// <summary>
    /// TempPath is opened in Explorer, and the provider is also handed to the Excel export.
    /// </summary>
    [Inject]
    public required IStoragePathProvider StoragePathProvider { get; set; }

    [Inject]
    public required ConfigurationExportImport ConfigurationExportImport { get; set; }

    /// <summary>
    /// Attaches to CollectionChanged only when the collection implements INotifyCollectionChanged;
    /// otherwise the mock subscriptions made here are never refreshed.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Dispose repeats this same type test to detach the handler.
        if (ExternalConnectivity.ExternalServices is INotifyCollectionChanged notifyCollection)
            notifyCollection.CollectionChanged += ExternalServices_CollectionChanged;
        DisposeAndSubscribeMockConnectivity();
    }

    /// <summary>
    /// Services may have been added or removed, so every mock subscription is rebuilt before
    /// re-rendering; the render is routed through InvokeAsyncWithCulture like the page's other
    /// event-driven renders.
    /// </summary>
    private void ExternalServices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        DisposeAndSubscribeMockConnectivity();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Disposing the old composite first stops removed services from triggering renders. For
    /// example, three services of which two are IMockConnectivity and also IExternalService give
    /// four subscriptions: one mock-update and one connection-status subscription for each.
    /// </summary>
    private void DisposeAndSubscribeMockConnectivity()
    {
        mockConnectivitySubscriptions?.Dispose();
        mockConnectivitySubscriptions = new CompositeDisposable();

        foreach (var mockConnectivity in ExternalConnectivity.ExternalServices.OfType<IMockConnectivity>())
        {
            mockConnectivitySubscriptions.Add(mockConnectivity.MockUpdatedObservable.Subscribe(_ => InvokeAsyncWithCulture(StateHasChanged)));
            if (mockConnectivity is IExternalService externalService)
                mockConnectivitySubscriptions.Add(externalService.ConnectionStatusObservable.Subscribe(_ => InvokeAsyncWithCulture(StateHasChanged)));
        }
    }

    /// <summary>
    /// Does nothing when no mock is available; otherwise it flips between running and stopped.
    /// </summary>
    private static void ToggleMockConnectivity(IMockConnectivity mockConnectivity)
    {
        if (!mockConnectivity.IsMockAvailable)
            return;

        if (mockConnectivity.IsMockRunning)
        {
            mockConnectivity.StopMockFunctionality();
            return;
        }

        mockConnectivity.StartMockFunctionality();
    }

    /// <summary>
    /// Only the disposing path releases the subscriptions, detaches the collection handler and
    /// calls base.Dispose; the flag is set either way.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                mockConnectivitySubscriptions?.Dispose();

                if (ExternalConnectivity.ExternalServices is INotifyCollectionChanged notifyCollection)
                    notifyCollection.CollectionChanged -= ExternalServices_CollectionChanged;

                base.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void EditExternalServices()
    {
        isEditingExternalServices = !isEditingExternalServices;
    }

    /// <summary>
    /// The service is removed only after DisconnectAsync completes; if the disconnect throws,
    /// RemoveService is never reached and the exception reaches the event callback.
    /// </summary>
    private async Task RemoveServiceAsync(IExternalService externalService)
    {
        await externalService.DisconnectAsync();
        ExternalConnectivity.RemoveService(externalService);
    }

    /// <summary>
    /// The service is stored before the modal is activated so the next render passes it, and keys
    /// it, to the configuration component.
    /// </summary>
    private void EditService(IExternalService externalService)
    {
        currentEditingExternalService = externalService;
        editExternalServiceModal?.Activate();
    }

    /// <summary>
    /// Clearing the service after closing changes the configuration component's key, so the next
    /// edit starts from a new component.
    /// </summary>
    private void EditDone()
    {
        editExternalServiceModal?.Close();
        currentEditingExternalService = null;
    }

    /// <summary>
    /// Reads the whole cut file, then runs the export on the thread pool; any failure in reading or
    /// exporting is only written to Debug output.
    /// </summary>
    private async void ExportExcel()
    {
        if (currentRecordingCutFilePath is not null)
        {
            try
            {
                dataModel = await CutFileOperations.ReadAllFromFileAsync(currentRecordingCutFilePath, null);
                await Task.Run(() => ExcelExport.ExportExcelAsync(this, dataModel, rawDataExportMode, StoragePathProvider, R, ScopedNotificationService, useRawTimestamps));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }
    }

    /// <summary>
    /// Closes the report list and stores the index. The export path is overwritten only when the
    /// index and its Path are non-null, so a selection without a path keeps the previous export
    /// target while its name is still shown.
    /// </summary>
    private async void OnSelectHandler(RecordingIndex recordingIndex)
    {
        selectReportModal?.Deactivate();
        activeRecordingIndex = recordingIndex;
        if (recordingIndex?.Path is not null)
            currentRecordingCutFilePath = recordingIndex.Path;
        await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Launches explorer.exe on the temp storage path, which ties this button to Windows.
    /// </summary>
    private void OpenDataFolder()
    {
        System.Diagnostics.Process.Start("explorer.exe", StoragePathProvider.TempPath);
    }

    private async Task ImportExternalServiceFromFileAsync()
    {
        await ConfigurationExportImport.ImportExternalServicesAsync(ScopedNotificationService, ExternalConnectivity);
    }

    /// <summary>
    /// Emits three top-level siblings: the cascading edit flag wrapping the gated content, the edit
    /// modal, and the report list modal. The modals sit outside the ContentEnabled gate, so they
    /// are always in the tree. Sequence numbers are fixed constants per call site, which the
    /// renderer's diffing relies on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, "Value", isEditingExternalServices);
        builder.AddComponentParameter(2, "Name", "IsEditing");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildContentEnabled);
        builder.CloseComponent();

        // With cancel and verify buttons hidden and light dismiss disabled, the modal is closed
        // only through the configuration component's OnDone, which calls EditDone.
        builder.OpenComponent<ModalGeneric>(134);
        builder.AddComponentParameter(135, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(136, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(137, "ModalSize", ModalSize.Fullscreen);
        builder.AddComponentParameter(138, "CssClass", "fullscreenspacer");
        builder.AddComponentParameter(139, "IsLightDismissEnabled", false);
        builder.AddComponentParameter(140, "TextTitle", "Edit external service");
        builder.AddAttribute(141, "ChildContent", (RenderFragment)(modalBuilder =>
        {
            modalBuilder.OpenComponent<ExternalServiceConfiguration>(142);
            modalBuilder.AddComponentParameter(143, "OnDone", EventCallback.Factory.Create(this, EditDone));
            modalBuilder.AddComponentParameter(144, "ExternalService", currentEditingExternalService);
            modalBuilder.SetKey(currentEditingExternalService);
            modalBuilder.CloseComponent();
        }));
        // Provides the instance that EditService and EditDone drive.
        builder.AddComponentReferenceCapture(145, value => editExternalServiceModal = (ModalGeneric)value);
        builder.CloseComponent();

        builder.OpenComponent<ReportListModal>(147);
        // Selecting a recording in this list feeds OnSelectHandler.
        builder.AddComponentParameter(148, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, OnSelectHandler));
        builder.AddComponentReferenceCapture(149, value => selectReportModal = (ReportListModal)value);
        builder.CloseComponent();
    }

    private void BuildContentEnabled(RenderTreeBuilder builder)
    {
        // Null settings count as disabled, so the tiles appear only when settings exist and the
        // flag is true.
        Func<DevelopmentSettings, bool> isContentEnabled = ds => ds?.IsRenreriaDevelopmentEnabled ?? false;

        builder.OpenComponent<ContentEnabled>(4);
        builder.AddComponentParameter(5, "IsContentEnabledFunc", isContentEnabled);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            // Four tiles follow, each filled by one of the Build methods below and placed by its
            // grid classes.
            contentBuilder.OpenComponent<Tile>(7);
            contentBuilder.AddComponentParameter(8, "CssClass", "grs-1 gre-7 gcs-1 gce-8");
            contentBuilder.AddComponentParameter(9, "Title", "External services");
            contentBuilder.AddComponentParameter(10, "EditEvent", EventCallback.Factory.Create(this, EditExternalServices));
            contentBuilder.AddAttribute(11, "ChildContent", (RenderFragment)BuildExternalServices);
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<Tile>(63);
            contentBuilder.AddComponentParameter(64, "CssClass", "grs-7 gre-end gcs-1 gce-8");
            contentBuilder.AddComponentParameter(65, "Title", "Export");
            contentBuilder.AddAttribute(66, "ChildContent", (RenderFragment)BuildExport);
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<Tile>(107);
            contentBuilder.AddComponentParameter(108, "CssClass", "grs-1 gre-6 gcs-8 gce-end");
            contentBuilder.AddComponentParameter(109, "Title", "Receive data streams");
            contentBuilder.AddAttribute(110, "ChildContent", (RenderFragment)BuildReceiveDataStreams);
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<Tile>(120);
            contentBuilder.AddComponentParameter(121, "CssClass", "grs-6 gre-end gcs-8 gce-end");
            contentBuilder.AddComponentParameter(122, "Title", "Send data streams");
            contentBuilder.AddAttribute(123, "ChildContent", (RenderFragment)BuildSendDataStreams);
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildExternalServices(RenderTreeBuilder builder)
    {
        // The add and import toolbar appears only while editing.
        if (isEditingExternalServices)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "my-1");

            builder.OpenComponent<Button>(15);
            builder.AddComponentParameter(16, "Icon", "add");
            builder.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // ActivatorUtilities builds a new MqttClient with dependencies from
                // ServiceProvider; if the collection raises CollectionChanged on AddService, the
                // page resubscribes and re-renders through the handler.
                ExternalConnectivity.AddService(ActivatorUtilities.CreateInstance<MqttClient>(ServiceProvider));
            }));
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(19, "Add MQTT")));
            builder.CloseComponent();

            builder.OpenComponent<Button>(21);
            builder.AddComponentParameter(22, "Icon", "import");
            builder.AddComponentParameter(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportExternalServiceFromFileAsync));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(25, "Import from file")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "scrollable");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-grid renreria-mqtt-external-services-grid");

        // Every service adds exactly two children to the grid: its container, then either the edit
        // controls or an empty span.
        foreach (var externalService in ExternalConnectivity.ExternalServices)
        {
            builder.OpenElement(32, "div");
            builder.OpenComponent<ExternalServiceContainer>(34);
            builder.AddComponentParameter(35, "ExternalService", externalService);
            builder.SetKey(externalService);
            builder.CloseComponent();
            builder.CloseElement();

            if (isEditingExternalServices)
            {
                builder.OpenElement(36, "div");
                builder.OpenElement(38, "div");

                builder.OpenComponent<Button>(40);
                builder.AddComponentParameter(41, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(42, "Icon", "edit");
                // foreach gives each iteration its own variable, so every edit and remove lambda
                // captures its own service.
                builder.AddComponentParameter(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditService(externalService)));
                builder.AddAttribute(44, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(45, "Edit")));
                builder.CloseComponent();

                builder.OpenComponent<Button>(47);
                builder.AddComponentParameter(48, "Color", ButtonColor.Danger);
                builder.AddComponentParameter(49, "Icon", "remove");
                builder.AddComponentParameter(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveServiceAsync(externalService)));
                builder.AddAttribute(51, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(52, "Remove")));
                builder.CloseComponent();

                builder.CloseElement();

                // The mock toggle is shown only for services with a mock available, and it is
                // disabled while the mock cannot be controlled.
                if (externalService is IMockConnectivity mockConnectivity && mockConnectivity.IsMockAvailable)
                {
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "mt-1");
                    builder.OpenComponent<InputToggle>(56);
                    builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create(this, () => ToggleMockConnectivity(mockConnectivity)));
                    builder.AddComponentParameter(58, "IsActive", mockConnectivity.IsMockRunning);
                    builder.AddComponentParameter(59, "IsDisabled", !mockConnectivity.CanControlMockFunctionality);
                    builder.AddComponentParameter(60, "TextEnd", "Mock functions");
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            else
            {
                // Placeholder that keeps the second grid cell present outside edit mode.
                builder.AddMarkupContent(61, "<span></span>");
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the recording selector, the .xlsx export button, the raw-timestamp toggle and the
    /// data folder button.
    /// </summary>
    private void BuildExport(RenderTreeBuilder builder)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "input-group gc-span-2");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "form-control");
        builder.AddContent(73, activeRecordingIndex?.Name ?? "-- select recording --");
        builder.CloseElement();

        builder.OpenComponent<Button>(75);
        // The icon is "add" while nothing is selected and "edit" once a recording has a name.
        builder.AddComponentParameter(76, "Icon", activeRecordingIndex?.Name == null ? "add" : "edit");
        builder.AddComponentParameter(77, "onclick", new Action(() => selectReportModal?.Activate()));
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(79, "Select report")));
        builder.CloseComponent();

        builder.OpenComponent<Button>(81);
        builder.AddComponentParameter(82, "class", "me-2");
        builder.AddComponentParameter(83, "Icon", "export");
        builder.AddComponentParameter(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddComponentParameter(85, "Color", ButtonColor.Success);
        builder.AddAttribute(86, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(87, ".xlsx")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "mt-3");
        builder.OpenComponent<InputToggle>(92);
        // An EventCallback bound to this component re-renders it after invocation, so IsActive
        // picks up the new value.
        builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create(this, () => useRawTimestamps = !useRawTimestamps));
        builder.AddComponentParameter(94, "IsActive", useRawTimestamps);
        builder.AddComponentParameter(95, "TextEnd", "Use raw timestamps");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "mt-3");
        builder.OpenComponent<Button>(100);
        builder.AddComponentParameter(101, "Icon", "folder");
        builder.AddComponentParameter(102, "Color", ButtonColor.Primary);
        builder.AddComponentParameter(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDataFolder));
        builder.AddAttribute(104, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(105, "Open data folder")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Each receive stream is wrapped in an ExternalServiceContainer and keyed by the stream. The
    /// `as` cast passes null as ExternalService when a stream is not also an IExternalService.
    /// </summary>
    private void BuildReceiveDataStreams(RenderTreeBuilder builder)
    {
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "scrollable");

        foreach (var receiveDataStream in ExternalConnectivity.ReceiveDataStreams)
        {
            builder.OpenComponent<ExternalServiceContainer>(114);
            builder.AddComponentParameter(115, "ExternalService", receiveDataStream as IExternalService);
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(viewerBuilder =>
            {
                viewerBuilder.OpenComponent<ReceiveDataStreamViewer>(117);
                viewerBuilder.AddComponentParameter(118, "ReceiveDataStream", receiveDataStream);
                viewerBuilder.CloseComponent();
            }));
            builder.SetKey(receiveDataStream);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// GetAll() is called again on every render, so the viewer always receives the stream's current
    /// contents.
    /// </summary>
    private void BuildSendDataStreams(RenderTreeBuilder builder)
    {
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "scrollable");

        foreach (var sendDataStream in ExternalConnectivity.SendDataStreams)
        {
            builder.OpenComponent<ExternalServiceContainer>(127);
            builder.AddComponentParameter(128, "ExternalService", sendDataStream as IExternalService);
            builder.AddAttribute(129, "ChildContent", (RenderFragment)(viewerBuilder =>
            {
                viewerBuilder.OpenComponent<SendDataStreamViewer>(130);
                viewerBuilder.AddComponentParameter(131, "SendDataStreams", sendDataStream.GetAll());
                viewerBuilder.AddComponentParameter(132, "ExternalService", sendDataStream as IExternalService);
                viewerBuilder.CloseComponent();
            }));
            builder.SetKey(sendDataStream);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
