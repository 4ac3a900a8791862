/*
 * Builds a tool settings page by hand in BuildRenderTree. Everything sits inside a
 * ConnectionRequired wrapper, whose child content shows the tool's name, cut detection
 * sensitivity, tool information, a thresholds tile with a fullscreen editor modal and, when
 * enabled, deflection calibration. The displayed tool comes from ICurrentToolService and is
 * re-read whenever the service reports a change. The Tool property setter moves the StateChanged
 * subscription between tools, so state changes on whichever tool is current trigger a re-render.
 * Dispose detaches both subscriptions.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.IO;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools;

[Route("/settings/tools/ctplus")]
public class Settings_Jalvono : Eldatix.Mitedor.BrameNia.Blazor.Components.SubscribingComponent
{
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IDataModelRecorderService recorder { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IActivePageProvider activePageProvider { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ISettingsManager settingsManager { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private INotificationService notificationService { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ICurrentToolService CurrentToolService { get; set; }
    private string NoDeflectionCssClass = string.Empty;
    private Tile thresholdTile;
    private bool isDeflectionCalibrated = false;
    private string CurrentPresetName;
    private ModalGeneric thresholdEditModal { get; set; }
    /// <summary>
    /// True only when a tool is set and its State is Ready; a null Tool yields false.
    /// </summary>
    private bool isConnected => Tool is { State: ToolRepresentationState.Ready };

    private IToolRepresentation _Tool;

    private IToolRepresentation Tool
    {
        get => _Tool;
        // A non-null value first unsubscribes the old tool, so reassigning the same instance still
        // leaves exactly one handler attached. Null detaches and clears the current tool; null
        // when nothing is set does nothing.
        set
        {
            if (value is {})
            {
                if (_Tool is not null)
                {
                    _Tool.StateChanged -= OnStateChanged;
                }

                _Tool = value;
                _Tool.StateChanged += OnStateChanged;
            }
            else if (_Tool is not null && value is null)
            {
                _Tool.StateChanged -= OnStateChanged;
                _Tool = null;
            }
        }
    }

    private string AboutTileCssClass =>
        "place-settings-About" + (isConnected ? " isConnected" : string.Empty);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConnectionRequired>(0);
        builder.AddComponentParameter(1, "CssClass", "place-settings-Connect");
        // The connected content is handed over as a fragment, and ConnectionRequired decides when
        // to render it.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildConnectedContent);
        builder.CloseComponent();
    }

    private void BuildConnectedContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SetToolName>(0);
        // Explicit casts here and below throw InvalidCastException if the current tool lacks the
        // interface; a null Tool passes through as null.
        builder.AddComponentParameter(1, "SetName", (ISetToolName)this.Tool);
        builder.AddComponentParameter(2, "IsReadOnly", recorder.IsRecording);
        builder.CloseComponent();

        builder.OpenComponent<SetCutDetectionSensitivity>(3);
        builder.AddComponentParameter(4, "Tool", (ISetCutDetectionSensitivity)this.Tool);
        builder.AddComponentParameter(5, "IsReadOnly", recorder.IsRecording);
        builder.CloseComponent();

        builder.OpenComponent<Tile>(6);
        builder.AddComponentParameter(7, "CssClass", "place-settings-ToolInformation " + NoDeflectionCssClass);
        builder.AddComponentParameter(8, "Title", (string)R["Tool_Information"]);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ToolInformation_Jalvono>(0);
            // Reads Information only through a null-conditional, so a missing tool gives a null
            // Information parameter instead of throwing.
            content.AddComponentParameter(1, "Information", (JalvonoToolInformation)this.Tool?.Information);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Tile>(10);
        builder.AddComponentParameter(11, "CssClass", "place-settings-SetThresholds" + NoDeflectionCssClass);
        builder.AddComponentParameter(12, "InfoURL", "settings/thresholds");
        // While recording, Create receives a null action, so the edit callback has no delegate.
        // Otherwise it opens the captured modal, and the null-conditional covers a modal reference
        // that is not yet captured.
        builder.AddComponentParameter(13, "EditEvent",
            EventCallback.Factory.Create(this, recorder.IsRecording ? null : new Action(() => thresholdEditModal?.Activate())));
        builder.AddComponentParameter(14, "Title", (string)R["Settings_WidgetThresholds.Title"]);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)BuildThresholdContent);
        // The captured tile is what HelpEvent later uses to open its info modal.
        builder.AddComponentReferenceCapture(16, reference => thresholdTile = (Tile)reference);
        builder.CloseComponent();

        // Calibration is shown only when the development flag is set and no recording is running.
        if (isDeflectionCalibrated && !recorder.IsRecording)
        {
            builder.OpenComponent<CalibrateDeflection>(17);
            // `as` gives null rather than throwing when the tool does not implement ILoadSource.
            builder.AddComponentParameter(18, "LoadSource", this.Tool as ILoadSource);
            builder.CloseComponent();
        }
    }

    private void BuildThresholdContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-100 w-100 d-grid place-items-center text-center scrollable");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "text-muted small");
        builder.AddContent(5, (string)R["LiveView_ActiveProcessPreset.Text"]);
        builder.CloseElement();
        builder.OpenElement(6, "h5");
        builder.AddAttribute(7, "class");
        builder.AddContent(8, CurrentPresetName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ModalGeneric>(9);
        // This exit path only clears IsActive. OnExitSetThresholds also requests a re-render.
        builder.AddComponentParameter(10, "ExitEvent", EventCallback.Factory.Create<bool>(this, () => { thresholdEditModal.IsActive = false; }));
        builder.AddComponentParameter(11, "TextTitle", (string)R["Settings_WidgetThresholds.Title"]);
        builder.AddComponentParameter(12, "IsLightDismissEnabled", false);
        builder.AddComponentParameter(13, "IsCloseButtonHidden", true);
        builder.AddComponentParameter(14, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(15, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(16, "IsModalBodyNotUsed", true);
        builder.AddComponentParameter(17, "CssClass", "modal-height-fixed fullscreenspacer");
        builder.AddComponentParameter(18, "TextButtonCancel", (string)R["Button_Close"]);
        builder.AddComponentParameter(19, "ModalSize", ModalSize.Fullscreen);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(modalContent =>
        {
            modalContent.OpenComponent<SetThresholds>(0);
            modalContent.AddComponentParameter(1, "Tool", (ISetPresets)this.Tool);
            // Help closes the editor first, then opens the thresholds tile's info modal, so the
            // two modals are not active at once.
            modalContent.AddComponentParameter(2, "HelpEvent", EventCallback.Factory.Create(this, () =>
            {
                OnExitSetThresholds();
                thresholdTile?.InfoModal?.Activate();
            }));
            modalContent.AddComponentParameter(3, "ExitEvent", EventCallback.Factory.Create(this, new Action(OnExitSetThresholds)));
            modalContent.CloseComponent();
        }));
        // References are assigned only after the component renders, so thresholdEditModal is null
        // before the first render completes.
        builder.AddComponentReferenceCapture(21, reference => thresholdEditModal = (ModalGeneric)reference);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Log.Write(LogLevel.Debug, "SettingsPage OnInitialized()");

        var settings = settingsManager.GetSettings<DevelopmentSettings>();
        // A missing settings object is treated as the flag being off.
        this.isDeflectionCalibrated = settings?.IsPlaygroundPageEnabled ?? false;

        this.Tool = this.CurrentToolService.CurrentTool;
        // The handler is attached after Tool is assigned, and the setter has already subscribed to
        // that tool's StateChanged.
        this.CurrentToolService.CurrentToolChanged += this.OnToolChanged;

        // The CSS suffix is chosen only here and only for a Ready tool. For example, with the flag
        // off and a Ready tool it becomes " no-load". With a tool that is not Ready, it stays
        // empty, and later state or tool changes do not recompute it.
        if (this.Tool is { State: ToolRepresentationState.Ready})
        {
            if (this.isDeflectionCalibrated)
            {
                this.NoDeflectionCssClass = string.Empty;
            }
            else
            {
                this.NoDeflectionCssClass = " no-load";
            }
        }
    }

    /// <summary>
    /// The event arguments are ignored. Any state change simply requests a re-render through
    /// InvokeAsyncWithCulture.
    /// </summary>
    private void OnStateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> eventArgs) =>
        this.InvokeAsyncWithCulture(this.StateHasChanged);

    private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
    {
        // Re-reads CurrentTool from the service instead of using eventArgs. Assigning it through
        // the setter moves the StateChanged subscription to the new tool.
        this.Tool = this.CurrentToolService.CurrentTool;
        this.InvokeAsyncWithCulture(this.StateHasChanged);
    }

    private void OnExitSetThresholds()
    {
        // Guards against the editor being closed before its reference was captured.
        if (thresholdEditModal is not null)
        {
            thresholdEditModal.IsActive = false;
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Both handlers are removed so the service and the tool stop calling into this component
        // once it is disposed.
        this.CurrentToolService.CurrentToolChanged -= this.OnToolChanged;

        if (this.Tool is not null)
        {
            this.Tool.StateChanged -= this.OnStateChanged;
        }

        base.Dispose();
    }
}
