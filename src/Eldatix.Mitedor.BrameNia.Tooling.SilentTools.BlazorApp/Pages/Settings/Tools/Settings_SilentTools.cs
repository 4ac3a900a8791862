/*
 * Settings page for the current tool. It shows the tool's name, cut detection sensitivity, tool
 * information and active process preset, opens a modal editor for thresholds, and offers
 * deflection calibration when the tool supports it. The tool is read from the current tool service
 * at initialization and replaced whenever that service raises its change event. The Tool setter
 * moves the StateChanged subscription along with the instance. State changes, tool changes and
 * closing the threshold editor refresh CurrentPresetName through UpdatePreset and then request a
 * re-render. While the recorder is recording, the name and sensitivity are read-only, threshold
 * editing has no handler and calibration is hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools
{
    [Route("/settings/tools/silenttools")]
    public class Settings_SilentTools : SubscribingComponent
    {
        /// <summary>
        /// Filled by the reference capture on the thresholds Tile after it renders. The threshold
        /// editor's help callback uses it to open that tile's info modal.
        /// </summary>
        private Tile thresholdTile;

        [Inject]
        private IDataModelRecorderService recorder { get; set; }

        [Inject]
        private IActivePageProvider activePageProvider { get; set; }

        [Inject]
        private ISettingsManager settingsManager { get; set; }

        [Inject]
        private INotificationService notificationService { get; set; }

        [Inject] 
        private IJSRuntime JSRuntime { get; set; }

        [Inject] 
        private ICurrentToolService CurrentToolService { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Everything on the page is child content of ConnectionRequired, so the settings tiles
            // render inside that wrapper.
            __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.ConnectionRequired>(0);
            __builder.AddComponentParameter(1, "CssClass", "place-settings-Connect");
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<SetToolName>(3);
                // The same Tool is passed to several child components under different interfaces.
                // Each explicit cast requires the tool to implement that interface, while a null
                // Tool simply passes null.
                __builder2.AddComponentParameter(4, "SetName", (object)((Eldatix.Mitedor.BrameNia.ClientBackend.Settings.ISetToolName)this.Tool));
                __builder2.AddComponentParameter(5, "IsReadOnly", (object)((bool)recorder.IsRecording));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(6, "\r\n\r\n    ");
                __builder2.OpenComponent<SetCutDetectionSensitivity>(7);
                __builder2.AddComponentParameter(8, "Tool", (object)((Eldatix.Mitedor.BrameNia.ClientBackend.ISetCutDetectionSensitivity)this.Tool));
                __builder2.AddComponentParameter(9, "IsReadOnly", (object)((bool)recorder.IsRecording));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(10, "\r\n\r\n    ");
                __builder2.OpenComponent<Tile>(11);
                // NoLoadCssClass is either empty or " no-load" with a leading space, so it can be
                // appended directly to the class list.
                __builder2.AddComponentParameter(12, "CssClass", (object)((string)("place-settings-ToolInformation " + NoLoadCssClass)));
                __builder2.AddComponentParameter(13, "Title", (object)((string)base.R["Tool_Information"]));
                __builder2.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<ToolInformation_SilentTools>(15);
                    // The null-conditional hands the child null Information when no tool is set,
                    // instead of throwing.
                    __builder3.AddComponentParameter(16, "Information", (object)((Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.SilentToolsToolInformation)this.Tool?.Information));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\r\n\r\n    ");
                __builder2.OpenComponent<Tile>(18);
                __builder2.AddComponentParameter(19, "CssClass", (object)((string)("place-settings-SetThresholds" + NoLoadCssClass)));
                __builder2.AddComponentParameter(20, "InfoURL", (object)((string)("settings/thresholds")));
                // While recording, the factory receives a null delegate, so the tile gets a
                // callback with no handler. Otherwise the lambda opens the editor modal. The `?.`
                // covers the time before the modal's reference has been captured.
                __builder2.AddComponentParameter(21, "EditEvent", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, recorder.IsRecording ? null : (System.Action)(() => {
                    thresholdEditModal?.Activate();
                })));
                __builder2.AddComponentParameter(22, "Title", (object)((string)base.R["Settings_WidgetThresholds.Title"]));
                __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(24, "div");
                    __builder3.AddAttribute(25, "class", "h-100 w-100 d-grid place-items-center text-center scrollable");
                    __builder3.OpenElement(26, "div");
                    __builder3.OpenElement(27, "span");
                    __builder3.AddAttribute(28, "class", "text-muted small");
                    __builder3.AddContent(29, (string)base.R["LiveView_ActiveProcessPreset.Text"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(30, "\r\n                ");
                    __builder3.OpenElement(31, "h5");
                    __builder3.AddAttribute(32, "class");
                    // CurrentPresetName stays null until UpdatePreset has succeeded once, so the
                    // heading renders empty until then.
                    __builder3.AddContent(33, CurrentPresetName);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(34, "\r\n\r\n        ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric>(35);
                    // Leaving through the modal's own exit only hides it. Unlike
                    // OnExitSetThresholds, it neither refreshes the preset name nor requests a
                    // re-render.
                    __builder3.AddComponentParameter(36, "ExitEvent", (object)(Microsoft.AspNetCore.Components.EventCallback<bool>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, (System.Action)(() =>
                    {
                        this.thresholdEditModal.IsActive = false;
                    })));
                    __builder3.AddComponentParameter(37, "TextTitle", (object)((string)base.R["Settings_WidgetThresholds.Title"]));
                    // Light dismiss and all built-in buttons are off. The modal therefore closes
                    // only through its ExitEvent or through the SetThresholds callbacks below.
                    __builder3.AddComponentParameter(38, "IsLightDismissEnabled", (object)((bool)false));
                    __builder3.AddComponentParameter(39, "IsCloseButtonHidden", (object)((bool)true));
                    __builder3.AddComponentParameter(40, "IsCancelButtonHidden", (object)((bool)true));
                    __builder3.AddComponentParameter(41, "IsVerifyButtonHidden", (object)((bool)true));
                    __builder3.AddComponentParameter(42, "IsModalBodyNotUsed", (object)((bool)true));
                    __builder3.AddComponentParameter(43, "CssClass", (object)((string)"modal-height-fixed fullscreenspacer"));
                    __builder3.AddComponentParameter(44, "TextButtonCancel", (object)((string)base.R["Button_Close"]));
                    __builder3.AddComponentParameter(45, "ModalSize", (object)((Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize)(ModalSize.ExtraLarge)));
                    __builder3.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<SetThresholds>(47);
                        __builder4.AddComponentParameter(48, "Tool", (object)((Eldatix.Mitedor.BrameNia.ClientBackend.ISetPresets)this.Tool));
                        __builder4.AddComponentParameter(49, "HelpEvent", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                        {
                            // The editor is closed and the preset name refreshed before the tile's
                            // info modal opens, so the two modals are not active at the same time.
                            OnExitSetThresholds();
                            thresholdTile?.InfoModal?.Activate();
                        })));
                        __builder4.AddComponentParameter(50, "ExitEvent", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() => this.OnExitSetThresholds())));
                        __builder4.CloseComponent();
                    }));
                    // Stores the rendered modal instance, which the tile's edit callback and
                    // OnExitSetThresholds act on.
                    __builder3.AddComponentReferenceCapture(51, (__value) => {
                        thresholdEditModal = (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric)__value;
                    });
                    __builder3.CloseComponent();
                }));
                __builder2.AddComponentReferenceCapture(52, (__value) => {
                    thresholdTile = (Eldatix.Mitedor.BrameNia.Blazor.Components.Tile)__value;
                });
                __builder2.CloseComponent();
                // Calibration appears only for tools that list the DeflectionCalibration feature,
                // and never while recording.
                if ((Tool.Features.Contains(AppFeature.DeflectionCalibration)) && !(recorder.IsRecording))
                {
                    __builder2.OpenComponent<CalibrateDeflection>(53);
                    // The `as` cast passes null when the tool does not implement ILoadSource,
                    // rather than throwing.
                    __builder2.AddComponentParameter(54, "LoadSource", (object)((Eldatix.Mitedor.BrameNia.ClientBackend.Processing.ILoadSource)(this.Tool as ILoadSource)));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }

        #region property binding
        private Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric thresholdEditModal { get; set; }

        private string NoLoadCssClass = string.Empty;
        /// <summary>
        /// True only when a tool is set and its state is Ready. A null Tool fails the pattern
        /// match.
        /// </summary>
        private bool isConnected => Tool is IToolRepresentation tool && (tool.State == ToolRepresentationState.Ready);

        private IToolRepresentation _Tool;
        /// <summary>
        /// Wraps _Tool so the StateChanged subscription always follows the held instance.
        /// </summary>
        IToolRepresentation Tool
        {
            get
            {
                return _Tool;
            }
            set
            {
                // For a non-null value, the handler is removed from the old tool before being
                // added to the new one. Reassigning the same instance therefore still leaves
                // exactly one subscription.
                if (value is not null)
                {
                    if (_Tool is not null)
                    {
                        _Tool.StateChanged -= OnStateChanged;
                    }
                    _Tool = value;
                    _Tool.StateChanged += OnStateChanged;
                    return;
                }
                else if (_Tool is not null && value is null)
                {
                    _Tool.StateChanged -= OnStateChanged;
                    _Tool = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Appends " isConnected" to the About tile class when isConnected holds. For example, a
        /// Ready tool yields "place-settings-About isConnected".
        /// </summary>
        private string AboutTileCssClass => "place-settings-About" + (isConnected ? " isConnected" : string.Empty);
        #endregion

        #region private methods
        private string CurrentPresetName;

        /// <summary>
        /// Used by the editor's exit and help callbacks. It does nothing if the modal reference has
        /// not been captured yet. Otherwise it hides the modal, reloads the preset name the editor
        /// may have changed, and re-renders.
        /// </summary>
        private void OnExitSetThresholds()
        {
            if (thresholdEditModal is not null)
            {
                this.thresholdEditModal.IsActive = false;
                UpdatePreset();
                InvokeAsyncWithCulture(this.StateHasChanged);
            }
        }
        #endregion

        #region Component life-cycle
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Log.Write(LogLevel.Trace, "SettingsPage OnInitialized()");

            // The setter subscribes to the tool's StateChanged before the service event is hooked,
            // so both events reach this page from here on.
            Tool = CurrentToolService.CurrentTool;
            CurrentToolService.CurrentToolChanged += OnToolChanged;

            // The preset name and NoLoadCssClass are set here only when the tool is already Ready.
            // Later tool or state changes refresh the preset name but leave NoLoadCssClass as
            // computed now.
            if (Tool is IToolRepresentation tool && (tool.State == ToolRepresentationState.Ready))
            {
                UpdatePreset();
                // Tools without the LiveViewLoad feature get the " no-load" class on the
                // information and thresholds tiles.
                if (!Tool.Features.Contains(AppFeature.LiveViewLoad))
                {
                    NoLoadCssClass = " no-load";
                }
                else
                {
                    NoLoadCssClass = string.Empty;
                }
            }
        }

        /// <summary>
        /// Raised by the held tool. The preset is only read once the tool reaches Ready, but every
        /// state change triggers a re-render so that state-dependent markup updates.
        /// </summary>
        private void OnStateChanged(object sender, Common.ValueChangedEventArgs<ToolRepresentationState> eventArgs)
        {
            if (eventArgs.NewValue == ToolRepresentationState.Ready)
            {
                UpdatePreset();
            }

            InvokeAsyncWithCulture(this.StateHasChanged);
        }

        /// <summary>
        /// The new tool is read from the service rather than from the event arguments. UpdatePreset
        /// then skips the read if the new tool is not Ready.
        /// </summary>
        private void OnToolChanged(object sender, Common.ValueChangedEventArgs<IToolRepresentation> eventArgs)
        {
            Tool = CurrentToolService.CurrentTool;
            UpdatePreset();
            InvokeAsyncWithCulture(this.StateHasChanged);
        }

        /// <summary>
        /// Reads the preset list and current index through ISetPresets and stores the name of the
        /// selected preset. An index past the end falls back to the first preset. For example, with
        /// 3 presets and index 5, 5 &gt; 2 so index 0 is used, while index 1 selects the second
        /// preset.
        /// </summary>
        private void UpdatePreset()
        {
            if (Tool is IToolRepresentation tool && (tool.State == ToolRepresentationState.Ready))
            {
                try
                {
                    var presets = ((Eldatix.Mitedor.BrameNia.ClientBackend.ISetPresets)Tool).GetProcessPresets().ToList();
                    var currentIndex = ((Eldatix.Mitedor.BrameNia.ClientBackend.ISetPresets)Tool).GetCurrentProcessPresetIndex();
                    if (currentIndex > (presets.Count - 1)) currentIndex = 0;
                    var currentPreset = presets[currentIndex];
                    CurrentPresetName = currentPreset.Name;
                }
                catch (NullReferenceException e)
                {
                    Log.Write(LogLevel.Error, e.Message);
                }
            }
        }

        /// <summary>
        /// Removes both handlers this page added, so the long-lived service and tool no longer
        /// reference the disposed component, then lets the base class finish disposal.
        /// </summary>
        public override void Dispose()
        {
            CurrentToolService.CurrentToolChanged -= OnToolChanged;
            if (Tool is not null)
            {
                Tool.StateChanged -= OnStateChanged;
            }
            base.Dispose();
        }
        #endregion
    }
}
