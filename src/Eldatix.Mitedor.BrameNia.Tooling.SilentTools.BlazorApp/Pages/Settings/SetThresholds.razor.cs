/*
 * Lets the user edit a tool's list of process presets, their surface-finish and vibration
 * threshold bands and their load and force display maxima, then save the list. Once a ready Tool
 * arrives as a parameter, SubscribeData copies its presets, picks the current index and starts
 * streaming live finish and vibration readings. Assigning selectedName resolves the index and
 * calls ParsePreset, which rebuilds the graph partitions and display maxima from that preset.
 * Graph callbacks and the property setters write edits back into selectedPreset. A shared name
 * form, validated by HandleValidationRequested, serves both New and Rename, and Save sends the
 * whole list and the chosen index to the tool before raising ExitEvent.
 */
#pragma warning disable CS8618, CS0649

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings;

#pragma warning restore CS8618, CS0649
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.Common;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public partial class SetThresholds : SubscribingComponent
    {
        [Parameter]
        public ISetPresets? Tool { get; set; }

        [Parameter]
        public EventCallback ExitEvent { get; set; }

        [Parameter]
        public EventCallback HelpEvent { get; set; }

        [Inject]
        ISessionService sessionService {  get; set; }= default;

        [Inject]
        INotificationService NotificationService { get; set; } = default!;
        [Inject]
        IJSRuntime JS { get; set; } = default!;
        CultureInfo invariant = CultureInfo.InvariantCulture;

        GraphBar VibrationGraph = default!;
        GraphBar FinishGraph = default!;

        List<Partition> PartitionListFinish { get; set; }= [];
        List<Partition> PartitionListVibration { get; set; }= [];

        int _LoadMaxPercent;
        int LoadMaxPercent
        {
            get => _LoadMaxPercent;
            set
            {
                // Values below 1 are raised to 1, so 0 gives 1 % and a LoadDisplayMaximum of 0.01.
                // This writes through selectedPreset, so ProcessPresets must already be loaded
                // before the setter runs.
                _LoadMaxPercent = Math.Max(value, 1); // Set a lower limit of 1 [unit=%]
                selectedPreset.LoadDisplayMaximum = PercentToOneConverter(_LoadMaxPercent);
            }
        }
        int _ForceMax;
        int ForceMax
        {
            get => _ForceMax;
            set
            {
                _ForceMax = value;
                selectedPreset.ForceDisplayMaximum = _ForceMax;
            }
        }

        bool isInputInvalid = false;
        bool isPartitionUpdated = false;

        enum InputType
        {
            None, New, Rename
        }
        InputType inputType = InputType.None;
        EditContext inputContext = default!;
        EditContext editNamePresetContext = default!;
        ValidationMessageStore messageStore = default!;

        double Finish;
        double Vibration;
        string newName = string.Empty; // used in both Rename and New

        List<Int32> DeleteIndexes = new List<Int32>();

        int selectedPresetIndex = 0;
        List<ProcessPreset> ProcessPresets = default!;
        const int MaximumNumberOfPresets = 21;

        bool isWorking = false;
        ISetPresets? subscribedTool;

        // Preset
        string? _selectedName;
        /// <summary>
        /// Reads ProcessPresets at the current index. It needs the list loaded and
        /// selectedPresetIndex in range, which SetSelectedPreset and PresetDelete keep true.
        /// </summary>
        private ProcessPreset selectedPreset => ProcessPresets[selectedPresetIndex];
        private string? selectedName
        {
            get => _selectedName;
            // Every assignment, including one to the same name, re-resolves the index and
            // re-parses the preset, discarding unsaved partition display state.
            set
            {
                _selectedName = value;
                SetSelectedPreset();
            }
        }


        int saveIndex;
        bool isUnsaved = false;

        void OnVibrationPartitionValueChanged(List<GraphBarPartition> GraphPartitionsVibration)
        {
            isPartitionUpdated = true;

            if (GraphPartitionsVibration?.Count > 0)
            {
                // Single throws if no partition, or more than one, carries the expected
                // description. Partition ends arrive in percent, so an end of 66.4 is stored as
                // 0.66.
                selectedPreset.VibrationLevelAcceptable = PercentToOneConverter(GraphPartitionsVibration.Where(e => e.Description == "Surface_Acceptable").Single().End);
                selectedPreset.VibrationLevelDisplayMinimum = PercentToOneConverter(GraphPartitionsVibration.Where(e => e.Description == "Surface_Acceptable").Single().Start);
                selectedPreset.VibrationLevelNotAcceptable = PercentToOneConverter(GraphPartitionsVibration.Where(e => e.Description == "Surface_NotAcceptable").Single().End);
                // The display maximum is tied to the not-acceptable limit and so follows it
                // whenever that band moves.
                selectedPreset.VibrationLevelDisplayMaximum = selectedPreset.VibrationLevelNotAcceptable;
            }
        }

        void OnFinishPartitionValueChanged(List<GraphBarPartition> GraphPartitionsFinish)
        {
            isPartitionUpdated = true;

            if (GraphPartitionsFinish?.Count > 0)
            {
                selectedPreset.SurfaceRoughnessRoughing = PercentToOneConverter(GraphPartitionsFinish.Where(e => e.Description == "Surface_Roughing").Single().End);
                // The roughing end doubles as the display maximum, and the finishing start as the
                // display minimum.
                selectedPreset.SurfaceRoughnessDisplayMaximum = selectedPreset.SurfaceRoughnessRoughing;
                selectedPreset.SurfaceRoughnessMedium = PercentToOneConverter(GraphPartitionsFinish.Where(e => e.Description == "Surface_Medium").Single().End);
                selectedPreset.SurfaceRoughnessFinishing = PercentToOneConverter(GraphPartitionsFinish.Where(e => e.Description == "Surface_Finishing").Single().End);
                selectedPreset.SurfaceRoughnessDisplayMinimum = PercentToOneConverter(GraphPartitionsFinish.Where(e => e.Description == "Surface_Finishing").Single().Start);
            }
        }

        private static double PercentToOneConverter(double n)
        {
            // Math.Round uses banker's rounding by default, so 62.5 becomes 62, giving 0.62, while
            // 63.5 becomes 64, giving 0.64.
            return Math.Round(n) / 100.0;
        }

        async Task Save()
        {
            isWorking = true;

            if (this.Tool is not null)
            {
                try
                {
                    // The session setting is updated only if this call returns. An
                    // ArgumentException raises a notification instead, and any other exception
                    // type is not caught here.
                    await this.Tool.SaveProcessPresetListAsync(ProcessPresets, selectedPresetIndex);
                    sessionService.SessionSettings.BlobSettingsCurrentPresetIndex = selectedPresetIndex;
                }
                catch (ArgumentException)
                {
                    NotificationService.Notify(this, R["ToolSettings_Notification_SavePresetError_Title"], R["ToolSettings_Notification_SavePresetError_Text"], null);
                }
            }

            isWorking = false;

            // ExitEvent is raised whether or not the save succeeded.
            await ExitEvent.InvokeAsync();
        }


        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Init the preset name edit form
            editNamePresetContext = new(newName);
            // The edit context wraps newName, so validation messages are keyed to that field.
            editNamePresetContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
            editNamePresetContext.OnValidationRequested += HandleValidationRequested;
            messageStore = new(editNamePresetContext);
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The ReferenceEquals check subscribes once per Tool instance, so repeated parameter
            // sets do not add duplicate subscriptions. A Tool that is not yet ready is picked up
            // on a later parameter set.
            if (this.Tool is not null && this.Tool.IsReady && !ReferenceEquals(this.Tool, subscribedTool))
            {
                subscribedTool = this.Tool;
                SubscribeData();
            }
        }

        void SetSelectedPreset()
        {
            // The first preset with a matching name wins. If no name matches, it falls back to the
            // first preset, giving index 0.
            selectedPresetIndex = ProcessPresets.IndexOf(ProcessPresets.Where(p => p.Name == selectedName).FirstOrDefault() ?? ProcessPresets.First());
            ParsePreset(selectedPreset);
        }

        private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
        {
            messageStore?.Clear();

            // A blank name returns at once with a single message and skips the other checks.
            if (string.IsNullOrWhiteSpace(newName))
            {
                messageStore?.Add(() => newName, R["ToolSettings_Notification_NewPreset_Text"]);
                return;
            }

            var PresetNameMaxChars = 20;
            if (newName?.Length > PresetNameMaxChars)
            {
                // An over-long name does not return, so a name that is also a duplicate collects
                // both messages.
                messageStore?.Add(() => newName, R["ToolSettings_Notification_PresetNameTooLong_Text", (PresetNameMaxChars + 1)]);
            }

            if (ProcessPresets.Any(p => p.Name == this.newName))
            {
                messageStore?.Add(() => newName, R["ToolSettings_Notification_PresetNameAlreadyExists_Text", newName]);
                return;
            }
        }

        /// <summary>
        /// Stream callbacks hand the re-render to InvokeAsyncWithCulture rather than calling
        /// StateHasChanged directly.
        /// </summary>
        private void RunStateHasChanged() => InvokeAsyncWithCulture(StateHasChanged);

        private void SubscribeData()
        {
            ProcessPresets = this.Tool.GetProcessPresets().ToList();
            selectedPresetIndex = this.Tool.GetCurrentProcessPresetIndex();
            // Setting selectedName already runs ParsePreset through SetSelectedPreset, so the next
            // line parses the same preset a second time.
            selectedName = selectedPreset.Name;
            ParsePreset(selectedPreset);


            // Each reading is stored and triggers a re-render. CancelSubscriptionToken is passed
            // with both subscriptions.
            this.Tool.StreamingData.SurfaceFinish.Subscribe(f => { Finish = f; RunStateHasChanged(); }, CancelSubscriptionToken);

            this.Tool.StreamingData.Vibration.Subscribe(v => { Vibration = v; RunStateHasChanged(); }, CancelSubscriptionToken);
        }

        private void CancelNewPresetName()
        {
            inputType = InputType.None;
            messageStore?.Clear();
            // Reselecting restores the preset's values, and clearing newName leaves the form empty
            // for the next use.
            SetSelectedPreset();
            newName = string.Empty;
        }

        private void NewPreset()
        {
            if (ProcessPresets.Count > MaximumNumberOfPresets)
                return;

            newName = string.Empty;
            // Records the index the new preset will take once it is appended.
            saveIndex = ProcessPresets.Count();
            inputType = InputType.New;
        }

        private void PresetRename()
        {
            isUnsaved = true;
            saveIndex = selectedPresetIndex;
            // Prefilling with the current name means a rename that would keep the name unchanged
            // fails the duplicate check.
            newName = selectedPreset.Name; // Populate the name field with existing name
            inputType = InputType.Rename;
        }

        async private void SubmitName(EditContext context)
        {
            isUnsaved = true;
            if (inputType == InputType.Rename)
            {
                inputType = InputType.None;
                selectedPreset.Name = newName;
                // Reassigning the name reselects the same preset by its new name and re-parses it.
                selectedName = newName;
            }
            else if (inputType == InputType.New)
            {
                inputType = InputType.None;
                // New presets start with full-range display bounds, roughing, medium and finishing
                // ends at 1.0, 0.667 and 0.333, and vibration bands ending at 0.5 and 1.0.
                ProcessPresets.Add(new ProcessPreset()
                {
                    Name = newName,
                    SurfaceRoughnessDisplayMaximum = 100 * .01, //1.0
                    SurfaceRoughnessDisplayMinimum = 0 * .01, //0.0
                    SurfaceRoughnessRoughing = 100 * .01, //1.0
                    SurfaceRoughnessMedium = 66.7 * .01, //0.667
                    SurfaceRoughnessFinishing = 0.333,
                    VibrationLevelDisplayMaximum = 100 * .01, //1.0 
                    VibrationLevelDisplayMinimum = 0 * .01, //0.0 
                    VibrationLevelNotAcceptable = 100 * .01, //1.0
                    VibrationLevelAcceptable = 50 * .01, //0.5
                    LoadDisplayMaximum = 100 * .01, //1.0
                    ForceDisplayMaximum = 7000
                });
                // Selecting by name finds the appended preset, unless an earlier preset already
                // has that name.
                selectedName = newName;
            }

            newName = string.Empty;
        }

        async Task PresetDelete()
        {
            isUnsaved = true;
            // At least one preset always remains, since selectedPreset and the fallback in
            // SetSelectedPreset rely on a non-empty list.
            if (ProcessPresets.Count <= 1)
                return; // Minimum number of presets is one

            if (selectedPreset == null)
                return; // Not an existing preset
            else if (!ProcessPresets.Remove(selectedPreset))
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Error, "SetThresholds.ProcessPresets.Remove({0}) failed", selectedPreset.Name);

            // Removing the last of three presets, at index 2, leaves a count of 2, so the index is
            // clamped to 1. Removing index 0 keeps index 0, which now points at the former second
            // preset.
            if (selectedPresetIndex >= ProcessPresets.Count)
                selectedPresetIndex = ProcessPresets.Count - 1; // If last element selected
            selectedName = selectedPreset.Name;
        }

        private void ParsePreset(ProcessPreset preset)
        {
            PartitionListFinish = PartitionCreator.GetSurfacePartitions(preset);
            PartitionListVibration = PartitionCreator.GetVibrationPartitions(preset);

            // Converts the fraction back to percent, so 0.755 becomes 75.5 and rounds to 76. Both
            // setters then write the rounded values back into the preset.
            LoadMaxPercent = (int)Math.Round(100.0 * preset.LoadDisplayMaximum);
            ForceMax = (int)Math.Round(preset.ForceDisplayMaximum);
        }

        private bool UpdatePreset(ProcessPreset preset)
        {
            // Re-parses the preset and always reports true.
            ParsePreset(preset);
            return true;
        }


        // Lifecycle methods:
        public override void Dispose()
        {
            base.Dispose();
            if (editNamePresetContext != null)
            {
                // Detaches the validation handler that OnInitialized attached.
                editNamePresetContext.OnValidationRequested -= HandleValidationRequested;
            }
        }
    }
}
