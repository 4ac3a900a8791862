/*
 * Renders a settings tile with the selected metadata preset's name and operation id and whether
 * recording autostart is on, plus an edit modal with a process selector, autostart and autostop
 * toggles, and a slider for the autostop delay. OnInitialized subscribes to the metadata service's
 * id sources and to the report settings' autostart and autostop sources, so the tile and modal
 * re-render when either changes. The toggles and slider write to the persisted report settings
 * through the settings manager; the displayed flags change only when the settings sources emit the
 * new value back. The two preset methods convert metadata presets to and from JSON files.
 */
#pragma warning disable CS1591
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Eldatix.Mitedor.BrameNia.Blazor.Components;
    using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
    using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
    using Eldatix.Mitedor.BrameNia.ClientBackend;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
    using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;
    using Eldatix.Mitedor.Common;
    using Eldatix.Mitedor.Common.Logging;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Text.Json;

    public class SetDataRecording : SubscribingComponent
    {
        /// <summary>
        /// Added to each element this component renders itself so its isolated CSS rules match; the
        /// literal markup strings below embed the same value inline.
        /// </summary>
        private const string ScopeAttribute = "b-7837sq88hv";

        /// <summary>
        /// Null until the reference capture below runs during the first render, which is why every
        /// use goes through the null-conditional operator.
        /// </summary>
        private ModalGeneric? dataRecordingEditModal { get; set; }

        [Inject]
        public required ProcessMetadataService metadataService { get; set; }

        [Inject]
        public required ISettingsManager settingsManager { get; set; }

        [Inject]
        public required IExportFileProvider fileExporter { get; set; }

        [Inject]
        public required IImportFileProvider fileImporter { get; set; }

        [Inject]
        public required IStoragePathProvider storagePathProvider { get; set; }

        private bool isAutoStartRecordEnabled;
        private bool isAutoStopRecordEnabled;
        /// <summary>
        /// Autostop delay in seconds, bound to the slider whose range is 3 to 180; starts as the
        /// saved value, or 60 when none is saved.
        /// </summary>
        private int stopSeconds;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-settings-RecordingPreset");
            // Clicking the tile's edit action opens the modal; before the first render has
            // captured the modal this does nothing rather than throwing.
            builder.AddComponentParameter(2, "EditEvent", EventCallback.Factory.Create(this, () => { dataRecordingEditModal?.Activate(); }));
            builder.AddComponentParameter(3, "Title", Localize("LiveView_WidgetRecord.Title"));
            builder.AddAttribute(4, "ChildContent", new RenderFragment(BuildTileContent));
            builder.CloseComponent();
            // Sequence numbers continue at 51 because BuildTileContent uses 5 through 50; each
            // call site needs its own fixed number so the renderer can match elements between
            // renders.
            builder.AddMarkupContent(51, "\n\n");

            builder.OpenComponent<ModalGeneric>(52);
            // Closes the modal regardless of the bool the modal reports, so the cancel button and
            // any other exit behave the same.
            builder.AddComponentParameter(53, "ExitEvent", EventCallback.Factory.Create<bool>(this, () => { dataRecordingEditModal?.Close(); }));
            builder.AddComponentParameter(54, "TextTitle", Localize("LiveView_WidgetRecord.Title"));
            builder.AddComponentParameter(55, "TextButtonCancel", Localize("Button_Close"));
            builder.AddComponentParameter(56, "IconButtonCancel", "close");
            builder.AddComponentParameter(57, "IsCancelButtonHidden", false);
            builder.AddComponentParameter(58, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(59, "ModalSize", ModalSize.Large);
            builder.AddAttribute(60, "ChildContent", new RenderFragment(BuildModalContent));
            builder.AddComponentReferenceCapture(97, modal => dataRecordingEditModal = (ModalGeneric)modal);
            builder.CloseComponent();
        }

        private void BuildTileContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "h-100 w-100 scrollable place-items-center d-grid");
            builder.AddAttribute(7, ScopeAttribute);
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, ScopeAttribute);

            // Read on every render instead of cached, so a re-render triggered by HandleUiUpdate
            // shows the preset the service currently holds.
            var preset = metadataService.SelectedPreset;
            if (preset != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "text-center scrollable w-100 d-grid justify-content-center align-content-center informationGrid");
                builder.AddAttribute(12, ScopeAttribute);

                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "setDescription text-end");
                builder.AddAttribute(15, ScopeAttribute);
                builder.AddContent(16, Localize("Metadata_PresetName"));
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n");
                builder.AddMarkupContent(18, "<span b-7837sq88hv>:</span>\n");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "setUnit text-muted text-start");
                builder.AddAttribute(21, ScopeAttribute);
                builder.AddContent(22, preset.Name);
                builder.CloseElement();
                builder.AddMarkupContent(23, "\n\n");

                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "setDescription text-end");
                builder.AddAttribute(26, ScopeAttribute);
                builder.AddContent(27, Localize("Metadata_OperationIdLabel"));
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n");
                builder.AddMarkupContent(29, "<span b-7837sq88hv>:</span>\n");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "setUnit text-muted text-start");
                builder.AddAttribute(32, ScopeAttribute);
                builder.AddContent(33, preset.OperationId);
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(34, "h3");
                builder.AddAttribute(35, "class", "text-muted text-center");
                builder.AddAttribute(36, ScopeAttribute);
                builder.AddContent(37, Localize("Metadata_NoPresetSelected"));
                builder.CloseElement();
            }

            builder.AddMarkupContent(38, "<hr b-7837sq88hv>\n");
            builder.OpenElement(39, "small");
            builder.AddAttribute(40, "class", "setDescription text-center gc-span-3");
            builder.AddAttribute(41, ScopeAttribute);
            builder.AddContent(42, Localize("Recording_Autostart"));
            builder.CloseElement();

            // Shows the autostart flag as held in the field, which follows the settings source
            // rather than being set when the toggle is clicked.
            if (isAutoStartRecordEnabled)
            {
                builder.OpenElement(43, "h1");
                builder.AddAttribute(44, "class", "text-uppercase text-center mb-0 mt-1 gc-span-3 text-success");
                builder.AddAttribute(45, ScopeAttribute);
                builder.AddContent(46, Localize("Common_On"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "h1");
                builder.AddAttribute(48, "class", "text-uppercase text-center mb-0 mt-1 gc-span-3 text-danger");
                builder.AddAttribute(49, ScopeAttribute);
                builder.AddContent(50, Localize("Common_Off"));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildModalContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ProcessSelector>(61);
            builder.CloseComponent();
            builder.AddMarkupContent(62, "\n\n");

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "mt-3");
            builder.AddAttribute(65, ScopeAttribute);

            builder.OpenComponent<InputToggle>(66);
            // The toggle does not flip isAutoStartRecordEnabled itself; IsActive changes only
            // after the saved setting comes back through the settings source subscription.
            builder.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create(this, ToggleIsAutoStartRecordEnabled));
            builder.AddComponentParameter(68, "IsActive", isAutoStartRecordEnabled);
            builder.AddComponentParameter(69, "TextEnd", Localize("Recording_Autostart"));
            builder.CloseComponent();
            builder.AddMarkupContent(70, "\n");

            builder.OpenComponent<InputToggle>(71);
            builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create(this, ToggleIsAutoStopRecordEnabled));
            builder.AddComponentParameter(73, "IsActive", isAutoStopRecordEnabled);
            builder.AddComponentParameter(74, "TextEnd", Localize("Recording_Autostop"));
            builder.CloseComponent();
            builder.AddMarkupContent(75, "\n\n");

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "text-center mt-4");
            // Input events from the range slider bubble up to this div; the slider's own binder
            // runs first and updates stopSeconds, then SaveStopDelay persists it, so dragging to
            // 90 shows "…: 90 s" and saves 90.
            builder.AddAttribute(78, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SaveStopDelay));
            builder.AddAttribute(79, ScopeAttribute);

            builder.OpenElement(80, "label");
            builder.AddAttribute(81, "for", "stopTime");
            builder.AddAttribute(82, ScopeAttribute);
            builder.AddContent(83, Localize("Recording_Autostop_Delay"));
            builder.AddContent(84, ": ");
            builder.AddContent(85, stopSeconds);
            builder.AddContent(86, " s");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n");

            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "id", "stopTime");
            builder.AddAttribute(90, "class", "form-range");
            builder.AddAttribute(91, "type", "range");
            builder.AddAttribute(92, "max", "180");
            builder.AddAttribute(93, "min", "3");
            builder.AddAttribute(94, "value", BindConverter.FormatValue(stopSeconds, CultureInfo.InvariantCulture));
            // Parses the slider's string value with the invariant culture and writes it to
            // stopSeconds on every input event, not only on release.
            builder.AddAttribute(95, "oninput", EventCallback.Factory.CreateBinder(this, (int value) => stopSeconds = value, stopSeconds, CultureInfo.InvariantCulture));
            // Tells the renderer that the value attribute is kept in sync by this binding, so it
            // updates the element's live value instead of only the attribute.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(96, ScopeAttribute);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private string Localize(string key) => R[key];

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The changed id is ignored by HandleUiUpdate; any component or operation id change
            // just causes a re-render so the tile picks up the current preset.
            metadataService.ComponentIdSource.Subscribe(HandleUiUpdate, CancelSubscriptionToken);
            metadataService.OperationIdSource.Subscribe(HandleUiUpdate, CancelSubscriptionToken);

            var settings = settingsManager.GetSettings<ReportSettings>();

            // StartWith emits the current saved value at once, so the field is correct before the
            // first change arrives; if the source is null no subscription is made and the flag
            // stays false.
            settings.IsAutoRecordEnabledSource
                ?.StartWith(settings.IsAutoRecordEnabled)
                .Subscribe(UpdateIsAutoRecordingEnabled, CancelSubscriptionToken);

            settings.IsAutoStopRecordEnabledSource
                ?.StartWith(settings.IsAutoStopRecordEnabled)
                .Subscribe(UpdateIsAutoStopRecordingEnabled, CancelSubscriptionToken);

            // Read only once here; later changes to the saved delay from elsewhere are not
            // reflected until the component is created again.
            stopSeconds = settings.AutoStopDelaySeconds ?? 60;
        }

        private void UpdateIsAutoRecordingEnabled(bool newValue)
        {
            // Skips the re-render when the source repeats the current value, such as the initial
            // StartWith value matching the field's default of false.
            if (isAutoStartRecordEnabled == newValue)
                return;

            isAutoStartRecordEnabled = newValue;
            // InvokeAsync runs the re-render on the renderer's context, since the observable may
            // raise values from another thread.
            InvokeAsync(StateHasChanged);
        }

        private void UpdateIsAutoStopRecordingEnabled(bool newValue)
        {
            if (isAutoStopRecordEnabled == newValue)
                return;

            isAutoStopRecordEnabled = newValue;
            InvokeAsync(StateHasChanged);
        }

        private void ToggleIsAutoStartRecordEnabled()
        {
            // Loads the settings fresh and inverts the stored value rather than the field, so the
            // result follows what is saved: stored false becomes true and is saved.
            var settings = settingsManager.GetSettings<ReportSettings>();
            settings.IsAutoRecordEnabled = !settings.IsAutoRecordEnabled;
            settingsManager.SaveSettings(settings);
        }

        private void ToggleIsAutoStopRecordEnabled()
        {
            var settings = settingsManager.GetSettings<ReportSettings>();
            settings.IsAutoStopRecordEnabled = !settings.IsAutoStopRecordEnabled;
            settingsManager.SaveSettings(settings);
        }

        private void SaveStopDelay()
        {
            var settings = settingsManager.GetSettings<ReportSettings>();
            // Writes whatever the slider binder last stored in stopSeconds; called on each input
            // event, so dragging saves every intermediate value.
            settings.AutoStopDelaySeconds = stopSeconds;
            settingsManager.SaveSettings(settings);
        }

        private void ExportAllPresets()
        {
            // Serializes the presets returned by the service for the argument 1 into one JSON
            // array; nothing is written when the text comes back empty.
            var presetsJson = JsonSerializer.Serialize(metadataService.GetPresets(1));
            if (string.IsNullOrEmpty(presetsJson))
                return;

            // The JSON goes to a temporary file named presets.json first, and only its path is
            // handed to the export provider.
            var tempPath = storagePathProvider.GetTempPathForFile("presets.json");
            File.WriteAllText(tempPath, presetsJson);
            fileExporter.ExportFileAsync(tempPath);
        }

        private async void ImportPresets()
        {
            var files = await fileImporter.ImportFilesAsNamedStreamsAsync(["*.json"]);

            // Keys are file names and values their streams; only names ending in lowercase ".json"
            // are read, since EndsWith here compares case-sensitively.
            foreach (var file in files
                .Where(fi => fi.Key.EndsWith(".json")))
            {
                // Each file has its own try block, so a file that cannot be read or parsed is
                // logged and the rest are still imported.
                try
                {
                    var reader = new StreamReader(file.Value);
                    var dataString = await reader.ReadToEndAsync();
                    // Expects a JSON array of presets; a file containing just null deserializes to
                    // null and is skipped without error.
                    var presets = JsonSerializer.Deserialize<List<ProcessMetadataPreset>>(dataString);
                    if (presets != null)
                    {
                        foreach (var preset in presets)
                        {
                            // Presets are saved one at a time, so an exception partway through a
                            // file leaves that file's earlier presets already saved.
                            metadataService.SavePreset(preset);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The level is checked first so nothing is written when warnings are filtered
                    // out; only the exception message is logged, not the file name.
                    if (Log.CheckLogLevel(LogLevel.Warning))
                        Log.Write(LogLevel.Warning, "Error reading and deserializing Metadata Presets", ex.Message);
                }
            }
        }

        private void HandleUiUpdate(string changedId)
        {
            InvokeAsync(StateHasChanged);
        }
    }
    #pragma warning restore CS1591
}
