/*
 * Displays a machine interface settings tile with live machine data, and wires up two modal
 * dialogs for the advanced settings. On initialization it picks an enabled CPC1 machine manager
 * from the external services. It then copies current values from the machine, machine-information
 * and manager sources into fields, and subscribes to those sources so later changes update the
 * same fields. Whenever the external service collection changes, the manager is picked again and
 * the copy-then-subscribe sequence repeats, replacing the earlier subscriptions. The render tree
 * builds the tile, whose rows depend on whether a manager was found, plus the advanced settings
 * modal and a confirmation modal that guards it while a connection is active.
 */
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration;

public class MachineInterfaceSettings : SubscribingComponent
{
    [Inject]
    private IJSRuntime JsRuntime { get; set; } = null!;

    [Inject]
    public required IWindowManager WindowManager { get; set; }

    [Inject]
    public required IExternalConnectivity ExternalConnectivity { get; set; }

    [Inject]
    public required IReceiveMachineInformation ReceiveMachineInformationService { get; set; }

    [Inject]
    public required IMachineService MachineService { get; set; }

    [Inject]
    public required ISettingsManager SettingsManager { get; set; }

    /// <summary>
    /// Assigned by reference capture during rendering, so it is null until the first render has
    /// completed; callers use null-conditional access for that reason.
    /// </summary>
    private ModalGeneric? AdvancedOptionsModal { get; set; }

    /// <summary>
    /// Set the same way; it is opened from the edit action only while the manager reports
    /// Connecting or Connected.
    /// </summary>
    private ModalGeneric? CancelConnectionModal { get; set; }

    /// <summary>
    /// True only when an enabled manager was found and it exposes a mock data bridge; it decides
    /// which window the tile's auxiliary action opens.
    /// </summary>
    private bool IsMockDataBridgeAvailable => machineManagerCpc1?.MockDataBridge != null;

    /// <summary>
    /// Comes from the development settings flag for the playground page, with a null setting
    /// counted as false; it only affects whether the auxiliary icon is shown.
    /// </summary>
    private bool isDebug;

    private MachineStatus status;

    private int? plcInterfaceVersionMajor;

    private int? plcInterfaceVersionMinor;

    private string InterfaceVersion
    {
        get
        {
            // A version is shown as soon as either part is known, and a missing part renders as 0:
            // major 3 with no minor yet gives "3.0", while both missing gives an empty string.
            if (plcInterfaceVersionMajor != null || plcInterfaceVersionMinor != null)
            {
                return $"{plcInterfaceVersionMajor.GetValueOrDefault()}.{plcInterfaceVersionMinor.GetValueOrDefault()}";
            }
            else
            {
                return string.Empty;
            }
        }
    }

    private string? manufacturer;

    private uint? machineId;

    private string? licenseRequestKey;

    private int? actionChannelIndex;

    private string? modelNumber;

    private string? hostName;

    private string? serialNumber;

    /// <summary>
    /// Null when no enabled manager exists, which hides the interface version, id, address and
    /// action channel rows.
    /// </summary>
    private IMachineManagerCpc1? machineManagerCpc1;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Only the first manager whose IsEnabled is true is used; disabled managers are skipped
        // even if listed earlier.
        machineManagerCpc1 = ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault(cpc1 => cpc1.IsEnabled);
        ((System.Collections.Specialized.INotifyCollectionChanged)ExternalConnectivity.ExternalServices).CollectionChanged += ExternalServices_CollectionChanged;

        var devSet = SettingsManager.GetSettings<DevelopmentSettings>();
        isDebug = devSet.IsPlaygroundPageEnabled ?? false;

        // Current values are copied before subscribing so the first render already shows data,
        // without waiting for a source to emit.
        InitializeData();
        SubscribeData();
    }

    /// <summary>
    /// Raised on every change to the external services, where the manager may appear, disappear or
    /// be replaced, so both the snapshot and the subscriptions are rebuilt against the new choice.
    /// Because it runs outside the render cycle, the re-render goes through InvokeAsyncWithCulture.
    /// </summary>
    private async void ExternalServices_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        machineManagerCpc1 = ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault(cpc1 => cpc1.IsEnabled);
        InitializeData();
        SubscribeData();
#pragma warning disable BL0005
        await InvokeAsyncWithCulture(StateHasChanged);
#pragma warning restore BL0005
    }

    private void InitializeData()
    {
        // Machine-information items may be null; the matching field then becomes null and its row
        // renders empty.
        status = MachineService.Status;

        manufacturer = ReceiveMachineInformationService.ManufacturerName?.ReceivedValue;
        licenseRequestKey = ReceiveMachineInformationService.LicenseRequestKey?.ReceivedValue;
        modelNumber = ReceiveMachineInformationService.ModelName?.ReceivedValue;
        serialNumber = ReceiveMachineInformationService.SerialNumber?.ReceivedValue;
        if (machineManagerCpc1 != null)
        {
            plcInterfaceVersionMajor = machineManagerCpc1.PlcInterfaceVersionMajorSource.Output;
            plcInterfaceVersionMinor = machineManagerCpc1.PlcInterfaceVersionMinorSource.Output;
            machineId = machineManagerCpc1.IdSource.Output;
            hostName = machineManagerCpc1.HostNameSource.Output;
            actionChannelIndex = machineManagerCpc1.ActionChannelIndex;
        }
    }

    private CompositeDisposable? subscriptionDisposable;

    private void SubscribeData()
    {
        // Disposing the previous composite first keeps repeated calls from stacking subscriptions,
        // including ones on a manager that may no longer be selected.
        subscriptionDisposable?.Dispose();
        subscriptionDisposable = new CompositeDisposable();
        subscriptionDisposable.Add(MachineService.StatusSource.Subscribe(v => this.SetValue(ref status!, v)));
        // Each information item is optional, and only existing ones get a subscription. The
        // received action's Data, or null when the action itself is null, becomes the field value.
        if (ReceiveMachineInformationService.ManufacturerName != null)
        {
            subscriptionDisposable.Add(ReceiveMachineInformationService.ManufacturerName.ReceivedActionObservable.Subscribe(v => this.SetValue(ref manufacturer!, v?.Data)));
        }
        if (ReceiveMachineInformationService.LicenseRequestKey != null)
        {
            subscriptionDisposable.Add(ReceiveMachineInformationService.LicenseRequestKey.ReceivedActionObservable.Subscribe(v => this.SetValue(ref licenseRequestKey, v?.Data)));
        }
        if (ReceiveMachineInformationService.ModelName != null)
        {
            subscriptionDisposable.Add(ReceiveMachineInformationService.ModelName.ReceivedActionObservable.Subscribe(v => this.SetValue(ref modelNumber, v?.Data)));
        }
        if (ReceiveMachineInformationService.SerialNumber != null)
        {
            subscriptionDisposable.Add(ReceiveMachineInformationService.SerialNumber.ReceivedActionObservable.Subscribe(v => this.SetValue(ref serialNumber, v?.Data)));
        }

        // Manager-specific sources are subscribed only when a manager was selected, matching the
        // rows that BuildSettingsContent shows for it.
        if (machineManagerCpc1 != null)
        {
            subscriptionDisposable.Add(machineManagerCpc1.PlcInterfaceVersionMajorSource.Subscribe(v => this.SetValue(ref plcInterfaceVersionMajor, v)));
            subscriptionDisposable.Add(machineManagerCpc1.PlcInterfaceVersionMinorSource.Subscribe(v => this.SetValue(ref plcInterfaceVersionMinor, v)));
            subscriptionDisposable.Add(machineManagerCpc1.IdSource.Subscribe(v => this.SetValue(ref machineId, v)));
            subscriptionDisposable.Add(machineManagerCpc1.HostNameSource.Subscribe(v => this.SetValue(ref hostName, v)));
            subscriptionDisposable.Add(machineManagerCpc1.ActionChannelIndexSource.Subscribe(v => this.SetValue(ref actionChannelIndex, v)));
        }

    }

    /// <summary>
    /// Opens a separate window for the mock bridge page; the returned task is not awaited.
    /// </summary>
    private void OpenMockDataBridge()
    {
        WindowManager?.OpenAnotherWindowAsync("mockdatabridge", "Mock DataBridge", JsRuntime);
    }

    private void OpenBridgeViewer()
    {
        WindowManager?.OpenAnotherWindowAsync("bridgeviewerpage", "DataBridge viewer", JsRuntime);
    }

    private void OpenAdvancedSettingsModal()
    {
        // While the manager is connecting or connected, editing must first be confirmed in the
        // cancel-connection modal. With no manager, or any other status, the advanced settings
        // open directly.
        if (machineManagerCpc1?.Status is MachineStatus.Connecting or MachineStatus.Connected)
        {
            CancelConnectionModal?.Activate();
        }
        else
        {
            AdvancedOptionsModal?.Activate();
        }
    }

    /// <summary>
    /// Receives the confirmation modal's result and always closes that modal; only a true result
    /// goes on to open the advanced settings.
    /// </summary>
    private void CancelConnection(bool isOK)
    {
        CancelConnectionModal?.Close();
        if (isOK)
        {
            AdvancedOptionsModal?.Activate();
        }
    }

    /// <summary>
    /// Passed into MachineAdvancedSettings as its CloseModal action. It hides the modal by clearing
    /// IsActive and requests a re-render, discarding the returned task.
    /// </summary>
    private void CloseAdvancedSettingsModal()
    {
        if (AdvancedOptionsModal is not null)
        {
            AdvancedOptionsModal.IsActive = false;
#pragma warning disable BL0005
            _ = InvokeAsyncWithCulture(StateHasChanged);
#pragma warning restore BL0005
        }
    }

    /// <summary>
    /// The handler must be detached here, because the external services collection can outlive this
    /// component and would otherwise keep it referenced and keep invoking it.
    /// </summary>
    public override void Dispose()
    {
        ((System.Collections.Specialized.INotifyCollectionChanged)ExternalConnectivity.ExternalServices).CollectionChanged -= ExternalServices_CollectionChanged;
        subscriptionDisposable?.Dispose();

        base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Uses the mock bridge window when available, otherwise the bridge viewer. The tile always
        // gets an auxiliary callback, but its icon stays empty unless a mock bridge exists or the
        // debug flag is set.
        Action auxAction = IsMockDataBridgeAvailable ? OpenMockDataBridge : OpenBridgeViewer;

        // The three top-level components use separate sequence blocks (0–7, 10–17, 20–28) so the
        // Blazor diff can match each one across renders.
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", "placer-mi-settings");
        builder.AddComponentParameter(2, "InfoURL", "machine/machineInterfaceSettings");
        builder.AddComponentParameter(3, "EditEvent", EventCallback.Factory.Create(this, OpenAdvancedSettingsModal));
        builder.AddComponentParameter(4, "AuxEvent", EventCallback.Factory.Create(this, auxAction));
        builder.AddComponentParameter(5, "AuxIcon", IsMockDataBridgeAvailable || isDebug ? "laptop" : string.Empty);
        builder.AddComponentParameter(6, "Title", (string)R["Machine_WidgetMachineInterfaceSettings.Title"]);
        builder.AddComponentParameter(7, "ChildContent", new RenderFragment(BuildSettingsContent));
        builder.CloseComponent();

        RenderFragment advancedSettingsContent = content =>
        {
            content.OpenComponent<MachineAdvancedSettings>(0);
            content.AddComponentParameter(1, "CloseModal", new Action(CloseAdvancedSettingsModal));
            content.CloseComponent();
        };

        // Header buttons and the standard body are suppressed; the embedded
        // MachineAdvancedSettings supplies the content and closes the modal through
        // CloseAdvancedSettingsModal.
        builder.OpenComponent<ModalGeneric>(10);
        builder.AddComponentParameter(11, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(12, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(13, "IsModalBodyNotUsed", true);
        builder.AddComponentParameter(14, "ModalSize", ModalSize.ExtraLarge);
        builder.AddComponentParameter(15, "TextTitle", (string)R["Machine_WidgetMachineInterfaceSettings.Title"]);
        builder.AddComponentParameter(16, "ChildContent", advancedSettingsContent);
        builder.AddComponentReferenceCapture(17, value => AdvancedOptionsModal = (ModalGeneric)value);
        builder.CloseComponent();

        RenderFragment cancelConnectionContent = content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "text-left");
            content.AddContent(2, (string)R["Machine_CancelConnection_Text"]);
            content.CloseElement();
        };

        // Its verify button is labelled Edit and its cancel button Continue; the outcome arrives
        // in CancelConnection as a bool through ExitEvent.
        builder.OpenComponent<ModalGeneric>(20);
        builder.AddComponentParameter(21, "ModalSize", ModalSize.Small);
        builder.AddComponentParameter(22, "TextTitle", (string)R["Machine_CancelConnection_Title"]);
        builder.AddComponentParameter(23, "ExitEvent", EventCallback.Factory.Create<bool>(this, CancelConnection));
        builder.AddComponentParameter(24, "IconButtonVerify", "edit");
        builder.AddComponentParameter(25, "TextButtonVerify", (string)R["Button_Edit"]);
        builder.AddComponentParameter(26, "TextButtonCancel", (string)R["Button_Continue"]);
        builder.AddComponentParameter(27, "ChildContent", cancelConnectionContent);
        builder.AddComponentReferenceCapture(28, value => CancelConnectionModal = (ModalGeneric)value);
        builder.CloseComponent();
    }

    private void BuildSettingsContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-100 w-100 d-grid place-items-center align-content-center scrollable mi-settings-container");

        // Each row has a fixed sequence number even when it is skipped, so rows that come and go
        // with the manager do not shift the numbering of the others.
        AddRow(builder, 2, (string)R["Machine_MachineStatus.Text"], status);
        if (machineManagerCpc1 != null)
        {
            AddRow(builder, 3, (string)R["Machine_InterfaceVersion.Text"], InterfaceVersion);
        }
        // When the license request key equals this specific literal, a fixed manufacturer name
        // replaces the received one; otherwise the received manufacturer is shown.
        AddRow(builder, 4, (string)R["Machine_MachineManufacturer.Text"], licenseRequestKey == "2-728A82EE" ? "Contoso Machines" : manufacturer);
        if (machineManagerCpc1 != null)
        {
            AddRow(builder, 5, (string)R["Machine_MachineId.Text"], machineId);
        }
        AddRow(builder, 6, (string)R["Machine_MachineModel.Text"], modelNumber);
        // The serial number appears only when there is no manager, whereas the interface address
        // and action channel appear only when there is one.
        if (machineManagerCpc1 == null)
        {
            AddRow(builder, 7, (string)R["SerialNumber"], serialNumber);
        }
        if (machineManagerCpc1 != null)
        {
            AddRow(builder, 8, (string)R["Machine_InterfaceAddress"], hostName);
            AddRow(builder, 9, (string)R["Machine_ActionChannel"], actionChannelIndex);
        }

        // The license request key gets a label, but its value goes into a CopyToClipboard
        // component rather than a plain row.
        AddLabel(builder, 10, (string)R["Machine_LicenseRequestKey"]);

        RenderFragment licenseRequestKeyContent = content =>
        {
            content.OpenElement(0, "small");
            content.AddContent(1, licenseRequestKey);
            content.CloseElement();
        };

        builder.OpenComponent<CopyToClipboard>(11);
        builder.AddComponentParameter(12, "class", "js-start");
        builder.AddComponentParameter(13, "ChildContent", licenseRequestKeyContent);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The region lets each call reuse inner sequence numbers 0 to 3 without colliding with sibling
    /// content. It emits the muted label followed by a separate colon element.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "small");
        builder.AddAttribute(1, "class", "text-muted js-end");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.AddMarkupContent(3, "<small>:</small>");
        builder.CloseRegion();
    }

    /// <summary>
    /// Nests AddLabel in its own region at inner sequence 0, then adds the value. AddContent
    /// renders the object as text, so null shows nothing and numbers or enum statuses show their
    /// string form.
    /// </summary>
    private static void AddRow(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        AddLabel(builder, 0, label);
        builder.OpenElement(1, "small");
        builder.AddAttribute(2, "class", "js-start");
        builder.AddContent(3, value);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
