/*
 * Dashboard tile that shows live machine axis and feed signals and lets the user choose which axes
 * go into recordings. A 300 ms timer requests a rerender so the displayed values refresh. The
 * machine manager is looked up on every access as the first external service implementing
 * IMachineManagerCpc1; it can be null, so every use goes through null-conditional access. In the
 * modal, axis choices are toggled directly on the model's Axis objects. AxisModalClosing then
 * either saves them to MachineSettings and prepares recording, or restores the last saved
 * selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using System.Timers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
public class MachineSignals : SubscribingComponent, IDisposable
{
    private Blazor.Components.Modal.ModalGeneric? SettingsModal;
    private System.Timers.Timer timer;
    private FileStream? fileStream;
    private bool isByteLoggerActive;
    [Parameter]
    public string CssClass { get; set; }

    [Inject]
    public required Eldatix.Mitedor.BrameNia.ClientBackend.ISettingsManager settingsManager { get; set; }


    [Inject]
    public required IExternalConnectivity ExternalConnectivity { get; set; }
    /// <summary>
    /// Re-queried on each access, so a change in the registered services is picked up; the result
    /// is null when none matches.
    /// </summary>
    private IMachineManagerCpc1? MachineManagerCpc1 => ExternalConnectivity.ExternalServices
        .OfType<IMachineManagerCpc1>()
        .FirstOrDefault();

    [Inject]
    public required IReceiveDataStream ReceiveDataStream { get; set; }

    protected override void OnInitialized()
    {
        // Elapsed fires on a timer thread, so OnTimer hands StateHasChanged to
        // InvokeAsyncWithCulture instead of calling it directly.
        timer = new System.Timers.Timer(300);
        timer.Elapsed += OnTimer;
        timer.Enabled = true;
        base.OnInitialized();
    }

    private void OnTimer(object? source, ElapsedEventArgs e)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Releases the file stream and the timer before the base cleanup; nulling fileStream makes a
    /// repeated Dispose skip it.
    /// </summary>
    public override void Dispose()
    {
        fileStream?.Dispose();
        fileStream = null;
        timer?.Dispose();
        base.Dispose();
    }

    private void AxisModalClosing(bool saveChanges)
    {
        var machineSettings = settingsManager.GetSettings<MachineSettings>();
        // Cancel: clicking the rows already flipped IsSelectedForRecording on the live axes, so
        // the saved RecordingAxes are reapplied to undo those edits.
        if (!saveChanges)
        {
            MachineManagerCpc1?.Model?.SelectAxisForRecording(machineSettings.RecordingAxes);
            return;
        }
        // Save: keeps the index and name of each selected axis, so axes 0 and 2 selected give two
        // RecordingAxis entries. A missing manager, model or axis list yields an empty list, not
        // null.
        machineSettings.RecordingAxes = MachineManagerCpc1?.Model?.Axes
            ?.Where(a => a.IsSelectedForRecording)
            .Select(a => new RecordingAxis(a.Index, a.Name))
            .ToList() ?? [];
        // The settings are saved first; only then are the model's recording values prefilled and
        // its buffer initiated.
        settingsManager.SaveSettings(machineSettings);
        MachineManagerCpc1?.Model?.PrefillAvailableRecordingValues();
        MachineManagerCpc1?.Model?.InitiateRecordingBuffer();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", CssClass);
        builder.AddComponentParameter(2, "Title", "Live Machine Signals");
        // The tile's edit action opens the axis modal through the reference captured below; before
        // that capture it does nothing.
        builder.AddComponentParameter(3, "EditEvent", EventCallback.Factory.Create(this, () => { SettingsModal?.Activate(); }));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildSignalsContent);
        builder.CloseComponent();

        builder.AddMarkupContent(21, "\r\n\r\n");

        string closeText = R["Button_Close"];
        builder.OpenComponent<ModalGeneric>(22);
        builder.AddComponentParameter(23, "TextButtonCancel", closeText);
        builder.AddComponentParameter(24, "IconButtonCancel", "close");
        builder.AddComponentParameter(25, "ModalSize", ModalSize.Large);
        builder.AddComponentParameter(26, "TextTitle", "Choose axes to be included in recordings");
        // The modal reports through ExitEvent whether changes should be saved, and that flag picks
        // the branch in AxisModalClosing.
        builder.AddComponentParameter(27, "ExitEvent", EventCallback.Factory.Create<bool>(this, AxisModalClosing));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)BuildAxisSelection);
        builder.AddComponentReferenceCapture(53, modal => SettingsModal = (ModalGeneric)modal);
        builder.CloseComponent();
    }

    private void BuildSignalsContent(RenderTreeBuilder builder)
    {
        // A null manager also compares unequal to Connected, so a missing service shows the
        // placeholder as well.
        if (MachineManagerCpc1?.Status != MachineStatus.Connected)
        {
            builder.AddMarkupContent(20, "<div><p>Machine not connected</p></div>");
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "scrollable");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-grid signals-grid");
        // One MachineAxis per axis, then one MachineFeed per tool carrier, in model order and in
        // the same grid; a missing model renders an empty grid.
        foreach (var axis in MachineManagerCpc1?.Model?.Axes ?? Array.Empty<Axis>())
        {
            builder.OpenComponent<MachineAxis>(11);
            builder.AddComponentParameter(12, "Axis", axis);
            builder.CloseComponent();
        }
        foreach (var toolCarrier in MachineManagerCpc1?.Model?.ToolCarriers ?? Array.Empty<ToolCarrier>())
        {
            builder.OpenComponent<MachineFeed>(13);
            builder.AddComponentParameter(14, "ToolCarrier", toolCarrier);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(15, "\r\n            ");

        builder.OpenElement(16, "div");
        builder.OpenComponent<RecordingController>(18);
        builder.AddComponentParameter(19, "class", "d-grid align-content-end");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildAxisSelection(RenderTreeBuilder builder)
    {
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "container");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "row");
        builder.OpenElement(35, "table");

        foreach (var axis in MachineManagerCpc1?.Model?.Axes ?? Array.Empty<Axis>())
        {
            builder.AddMarkupContent(37, "<tr class=\"spacer\"></tr>\r\n                    ");
            builder.OpenElement(38, "tr");
            // The row gets the "selected" class while the axis is flagged, and is rebuilt on each
            // render to match the flag.
            builder.AddAttribute(39, "class", (axis.IsSelectedForRecording ? " selected " : "") + " ");
            // A click flips the flag on the model axis at once; the change is saved only when the
            // modal closes with save.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { axis.IsSelectedForRecording = !axis.IsSelectedForRecording; }));

            builder.OpenElement(42, "td");
            builder.AddAttribute(43, "class", "d-flex justify-content-center align-items-center h-100");
            // A filled check icon marks a selected axis and an outlined circle an unselected one.
            if (axis.IsSelectedForRecording)
                builder.AddMarkupContent(45, "<span class=\"material-icons text-muted\">\r\n                                    check_circle\r\n                                </span>");
            else
                builder.AddMarkupContent(46, "<span class=\"material-icons-outlined text-muted\">\r\n                                    circle\r\n                                </span>");
            builder.CloseElement();

            builder.AddMarkupContent(47, "\r\n                        ");

            builder.OpenElement(48, "th");
            builder.AddAttribute(49, "class", "align-middle ps-3 text-start");
            builder.AddAttribute(50, "scope", "row");
            builder.AddContent(52, axis.Name);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
