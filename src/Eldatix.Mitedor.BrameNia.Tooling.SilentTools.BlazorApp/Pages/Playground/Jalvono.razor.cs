/*
 * Renders a playground tile with buttons that open three modal dialogs (app settings, calibration
 * sets, streaming parameters) and a button that deletes the sensor's "blob" file, all shown only
 * when the development settings enable the playground page. The page follows the
 * IToolRepresentation passed in as a parameter. OnParametersSet moves it into Tool, whose setter
 * shifts the StateChanged subscription, and UpdatePreset then pulls the Jalvono sensor, its blob
 * container and the combined app settings from the connected tool. A later change to Ready reloads
 * these fields and requests a re-render. Each modal's exit callback writes settings back through
 * the representation when it receives true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.Text.Json;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Electronics;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    public class Jalvono : SubscribingComponent
    {
        /// <summary>
        /// Backing field for Tool; only the Tool setter and its paired StateChanged subscribe and
        /// unsubscribe calls should touch it.
        /// </summary>
        private IToolRepresentation _Tool;
        Blazor.Components.Tile thresholdTile;
        /// <summary>
        /// Set by the component reference capture on the outer Tile after rendering.
        /// </summary>
        Blazor.Components.Tile blobTile;
        /// <summary>
        /// Loaded by UpdatePreset only while the tool is Ready; while null the settings modal
        /// renders an empty body, and this same instance is what SaveSettingsAndClose saves.
        /// </summary>
        CombinedAppSettings combinedAppSettings;
        /// <summary>
        /// Blob container of the connected Jalvono sensor; its Calibration list is what the
        /// calibration modal edits.
        /// </summary>
        BlobContainer Container;
        /// <summary>
        /// Set by UpdatePreset from the connected tool; while null the streaming modal shows a
        /// plain "No Streaming parameters defined" message.
        /// </summary>
        JalvonoSensor jalvonoSensor;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Shared.ContentEnabled>(0);
            // A null IsPlaygroundPageEnabled counts as false through GetValueOrDefault, so the
            // page stays hidden unless the setting is explicitly true.
            __builder.AddComponentParameter(1, "IsContentEnabledFunc", (System.Func<Eldatix.Mitedor.BrameNia.ClientBackend.DevelopmentSettings, bool>)((Eldatix.Mitedor.BrameNia.ClientBackend.DevelopmentSettings ds) => {
                return ds.IsPlaygroundPageEnabled.GetValueOrDefault();
            }));
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(3);
                __builder2.AddComponentParameter(4, "CssClass", CssClass);
                __builder2.AddComponentParameter(5, "InfoURL", "settings/blob");
                __builder2.AddComponentParameter(6, "Title", (R["Ugly BLOB editor"]));
                __builder2.AddAttribute(7, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenElement(8, "div");
                    __builder3.AddAttribute(9, "class", @"h-100 w-100 d-grid place-items-center text-center ");

                    __builder3.OpenElement(10, "div");

                    __builder3.AddMarkupContent(11, "<h5 class>Blob operations</h5>\n                ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(12);
                    // The modal references are filled by reference captures after rendering, so
                    // the null-conditional call makes an early click do nothing instead of
                    // throwing.
                    __builder3.AddComponentParameter(13, "onclick", (EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { blobEditModal?.Activate(); }));
                    __builder3.AddComponentParameter(14, "Color", (Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor)(ButtonColor.Danger));
                    __builder3.AddComponentParameter(15, "Icon", "edit");
                    __builder3.AddAttribute(16, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.AddContent(17, (R["*Blob_AppSettings"]));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(18, "\n                ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(19);
                    __builder3.AddComponentParameter(20, "onclick", (EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { calibrationEditModal?.Activate(); }));
                    __builder3.AddComponentParameter(21, "Color", (Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor)(ButtonColor.Danger));
                    __builder3.AddComponentParameter(22, "Icon", "edit");
                    __builder3.AddAttribute(23, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.AddContent(24, (R["*Blob_Calibrations"]));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(25, "\n                ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(26);
                    __builder3.AddComponentParameter(27, "onclick", (EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { streamingSettingsModal?.Activate(); }));
                    __builder3.AddComponentParameter(28, "Color", (Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor)(ButtonColor.Danger));
                    __builder3.AddComponentParameter(29, "Icon", "edit");
                    __builder3.AddAttribute(30, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.AddContent(31, (R["*Edit_Streaming_Settings"]));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(32, "\n                ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button_Verify>(33);
                    // DeleteBlob is wired to OnVerify rather than onclick, so it runs through the
                    // Button_Verify component's verify callback.
                    __builder3.AddComponentParameter(34, "OnVerify", (EventCallback)EventCallback.Factory.Create(this, DeleteBlob));
                    __builder3.AddComponentParameter(35, "Color", (Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor)(ButtonColor.Warning));
                    __builder3.AddComponentParameter(36, "Icon", "delete_forever");
                    __builder3.AddAttribute(37, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.AddContent(38, (R["*Delete_Blob"]));
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(39, "\n\n        ");
                    __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric>(40);
                    // The modal reports its exit as a bool; SaveSettingsAndClose writes settings
                    // only when that value is true.
                    __builder3.AddComponentParameter(41, "ExitEvent", (Microsoft.AspNetCore.Components.EventCallback<bool>)EventCallback.Factory.Create<bool>(this, SaveSettingsAndClose));
                    __builder3.AddComponentParameter(42, "TextTitle", (R["Settings_WidgetThresholds.Title"]));
                    __builder3.AddComponentParameter(43, "CssClass", "modal-height-fixed fullscreenspacer");
                    __builder3.AddComponentParameter(44, "TextButtonCancel", (R["Button_Close"]));
                    __builder3.AddComponentParameter(45, "ModalSize", (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize)(ModalSize.Fullscreen));
                    __builder3.AddAttribute(46, "ChildContent", (RenderFragment)((__builder4) => {
                        // Returning early leaves the body empty until settings are loaded, which
                        // avoids dereferencing combinedAppSettings.Accelerometer on null.
                        if (combinedAppSettings == null)
                        {
                            return;
                        }
                        __builder4.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono.AccelerometerAppSettingsEditor>(47);
                        // Both editors receive sub-objects of combinedAppSettings, the same
                        // instance that SaveSettingsAndClose passes to
                        // SaveCombinedAppSettingsAsync.
                        __builder4.AddComponentParameter(48, "Settings", (Eldatix.Mitedor.Common.Blob.AccelerometerAppSettings)(combinedAppSettings.Accelerometer));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(49, "\n            ");
                        __builder4.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono.StrainSourceAppSettingsEditor>(50);
                        __builder4.AddComponentParameter(51, "Settings", (Eldatix.Mitedor.Common.Blob.StrainSourceAppSettings)(combinedAppSettings.StrainSource));
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddComponentReferenceCapture(52, (__value) => {
                        this.blobEditModal = (ModalGeneric)__value;
                    });
                    __builder3.CloseComponent();
                }));
                __builder2.AddComponentReferenceCapture(53, (__value) => {
                    this.blobTile = (Blazor.Components.Tile)__value;
                });
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(54, "\n\n    ");
                __builder2.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric>(55);
                __builder2.AddComponentParameter(56, "TextTitle", (("Calibrations")));
                // On exit, SaveCalibrationsAndClose saves the combined settings re-read from the
                // representation, not the page's combinedAppSettings field.
                __builder2.AddComponentParameter(57, "ExitEvent", (Microsoft.AspNetCore.Components.EventCallback<bool>)EventCallback.Factory.Create<bool>(this, SaveCalibrationsAndClose));
                __builder2.AddComponentParameter(58, "ModalSize", (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize)(ModalSize.ExtraExtraLarge));
                __builder2.AddComponentParameter(59, "TextButtonCancel", (R["Button_Close"]));
                __builder2.AddComponentParameter(60, "CssClass", ("modal-height-fixed"));


                __builder2.AddAttribute(61, "ChildContent", (RenderFragment)((__builder3) => {
                    // This checks both that the container was found and that it has a Calibration
                    // list; otherwise the modal body is empty.
                    if (Container?.Calibration != null)
                    {
                        __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono.CalibrationSetList>(62);
                        __builder3.AddComponentParameter(63, "Data", (System.Collections.Generic.IList<Eldatix.Mitedor.Common.Blob.CalibrationSet>)(Container.Calibration));
                        __builder3.AddComponentParameter(64, "CalibrationSetUpdated", (System.Action<System.DateTime>)((System.DateTime updated) => { }));
                        __builder3.CloseComponent();
                    }
                }));
                __builder2.AddComponentReferenceCapture(65, (__value) => { this.calibrationEditModal = (ModalGeneric)__value; });
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(66, "\n\n    ");
                __builder2.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric>(67);
                // The modal hides its own buttons and body wrapper; StreamingParametersJalvono
                // closes it by calling FormFinished, which is CloseModal.
                __builder2.AddComponentParameter(68, "IsCancelButtonHidden", (bool)(true));
                __builder2.AddComponentParameter(69, "IsVerifyButtonHidden", (bool)(true));
                __builder2.AddComponentParameter(70, "IsModalBodyNotUsed", (bool)(true));
                __builder2.AddComponentParameter(71, "ModalSize", (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize)(ModalSize.ExtraExtraLarge));
                __builder2.AddComponentParameter(72, "CssClass", ("modal-height-fixed"));

                __builder2.AddAttribute(73, "ChildContent", (RenderFragment)((__builder3) => {
                    if (jalvonoSensor is not null)
                    {
                        __builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono.StreamingParametersJalvono>(74);
                        __builder3.AddComponentParameter(75, "Jalvono", (Eldatix.Mitedor.BrameNia.Electronics.Jalvono.JalvonoSensor)(jalvonoSensor));
                        __builder3.AddComponentParameter(76, "FormFinished", (System.Action)(CloseModal));
                        __builder3.CloseComponent();
                    }
                    else
                    {
                        __builder3.AddMarkupContent(77, "<div>\n                No Streaming parameters defined\n            </div>");
                    }
                }));
                __builder2.AddComponentReferenceCapture(78, (__value) => { this.streamingSettingsModal = (ModalGeneric)__value; });
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// These modal references are null until the reference captures in BuildRenderTree run,
        /// hence the nullable types and the ?. calls.
        /// </summary>
        private ModalGeneric? calibrationEditModal { get; set; }
        private ModalGeneric? streamingSettingsModal { get; set; }
        private ModalGeneric? blobEditModal { get; set; }

        [Microsoft.AspNetCore.Components.Parameter]
        public string CssClass { get; set; }
        [Parameter]
        public IToolRepresentation ToolRepresentation { get; set; }
        [Inject]
        private ICurrentToolService CurrentToolService { get; set; }

        private bool isConnected => Tool?.State == ToolRepresentationState.Ready;
        private IToolRepresentation Tool
        {
            get { return _Tool; }
            // A non-null value unsubscribes the old tool and subscribes the new one, so only one
            // tool's StateChanged reaches this page. Assigning the same instance again removes and
            // re-adds the handler, leaving exactly one subscription. Null unsubscribes and clears,
            // and null over null does nothing.
            set
            {
                if (value != null)
                {
                    if (_Tool != null)
                    {
                        _Tool.StateChanged -= OnStateChanged;
                    }
                    _Tool = value;
                    _Tool.StateChanged += OnStateChanged;
                }
                else if (_Tool != null && value == null)
                {
                    _Tool.StateChanged -= OnStateChanged;
                    _Tool = null;
                }
            }
        }

        private void CloseModal()
        {
            streamingSettingsModal?.Close();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // When component is reused with different data, update state
            if (Tool != ToolRepresentation)
            {
                Tool = ToolRepresentation;
                // Reloading only when the reference changes avoids re-reading sensor and settings
                // on every parameter update with the same tool.
                UpdatePreset();
            }
        }

        /// <summary>
        /// Looks the sensor up fresh from the connected tool instead of using the jalvonoSensor
        /// field. It quietly does nothing if the tool isn't an IRD Jalvono representation, has no
        /// connected tool, or the root module isn't a JalvonoSensor.
        /// </summary>
        async Task DeleteBlob()
        {
            if (Tool is IRDToolRepresentation<JalvonoTool> representation)
            {
                var connectedTool = representation.ConnectedTool;
                if (connectedTool != null)
                {
                    var client = connectedTool.Client;
                    var srcm = client.GetRootSensorModule();
                    var jalvono = srcm.SpecificSensorModule as JalvonoSensor;
                    if (jalvono != null)
                    {
                        // The pause lasts until the using block disposes the handle returned by
                        // PauseStreamAsync, so RemoveFile runs while streaming is paused.
                        using (await jalvono.PauseStreamAsync())
                        {
                            await jalvono.RemoveFile("blob");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs as the settings modal's ExitEvent. Nothing is saved when save is false or the tool
        /// is not a JalvonoRepresentation.
        /// </summary>
        async Task SaveSettingsAndClose(bool save)
        {
            if(save)
            {
                if (Tool is JalvonoRepresentation representation)
                {
                    await representation.SaveCombinedAppSettingsAsync(combinedAppSettings);
                }
            }
        }

        async Task SaveCalibrationsAndClose(bool save)
        {
            if(save)
            {
                if (Tool is JalvonoRepresentation representation)
                {
                    // This local shadows the field, so it saves what GetCombinedAppSettings
                    // returns at this moment; a null result skips the save.
                    var combinedAppSettings = representation.GetCombinedAppSettings();
                    if(combinedAppSettings != null)
                    {
                        await representation.SaveCombinedAppSettingsAsync(combinedAppSettings);
                    }
                }
            }
        }

        /// <summary>
        /// Has two independent parts. The sensor and container are taken from any connected Jalvono
        /// tool regardless of state, while the combined settings are read only when the tool is
        /// Ready. Fields are assigned only on a match and never cleared here, so values from an
        /// earlier tool stay if the new one doesn't match.
        /// </summary>
        void UpdatePreset()
        {
            if (Tool is IRDToolRepresentation<JalvonoTool> irdRepresentation)
            {
                var irdTool = irdRepresentation.ConnectedTool;
                if (irdTool != null && irdTool.Client.GetRootSensorModule().SpecificSensorModule is JalvonoSensor jalvono)
                {
                    jalvonoSensor = jalvono;
                    // The calibration modal reads from this container, reached through the
                    // sensor's BaseSensorModule.Blob.
                    Container = jalvono.BaseSensorModule.Blob.Container;
                }
            }
            if (Tool?.State == ToolRepresentationState.Ready)
            {
                if (Tool is JalvonoRepresentation jalvonoRepresentation)
                {
                    combinedAppSettings = jalvonoRepresentation.GetCombinedAppSettings();
                }
            }
        }

        /// <summary>
        /// Reloads data only on a transition to Ready but requests a render on every state change,
        /// so the view also reflects other states. The render request goes through
        /// InvokeAsyncWithCulture because the handler runs on whichever thread raises StateChanged.
        /// </summary>
        private void OnStateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> eventArgs)
        {
            if (eventArgs.NewValue == ToolRepresentationState.Ready)
            {
                UpdatePreset();
            }
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Follows CurrentToolService.CurrentTool rather than the ToolRepresentation parameter,
        /// then reloads and re-renders the same way as a state change.
        /// </summary>
        private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
        {
            Tool = CurrentToolService.CurrentTool;
            UpdatePreset();
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Detaches both event handlers before base disposal so that neither the tool nor the
        /// service keeps calling into a disposed component.
        /// </summary>
        public override void Dispose()
        {
            CurrentToolService.CurrentToolChanged -= OnToolChanged;
            if (Tool != null)
            {
                Tool.StateChanged -= OnStateChanged;
            }
            base.Dispose();
        }
    }
}
