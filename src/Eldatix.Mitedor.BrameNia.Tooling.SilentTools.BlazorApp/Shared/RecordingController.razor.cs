/*
 * Renders a recording bar that starts and stops a data model recording and flips the auto-start
 * and auto-stop report settings. On initialization it subscribes to the recorder's recording state
 * and to the settings' change sources. Each pushed value is copied into a private flag, and the
 * component re-renders only when that flag actually changes. The toggles never set those flags
 * themselves: they write the inverted value back through the settings manager, and the UI follows
 * whatever the settings sources push next. While recording, an extra button opens a modal for
 * editing live metadata, reached through a reference captured during rendering.
 */
using System.Reactive.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class RecordingController : SubscribingComponent
    {
        /// <summary>
        /// Any attributes the parent sets that match no parameter land here and are spread onto the
        /// outer div, so callers can add classes or styles.
        /// </summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public Dictionary<string, object> AdditionalAttributes { get; set; }

        [Inject] private ProcessMetadataService MetadataService { get; set; }
        [Inject] private ICurrentToolService CurrentToolService { get; set; }
        [Inject] private ISettingsManager SettingsManager { get; set; }
        [Inject] private IDataModelRecorderService RecorderService { get; set; }
        [Inject(Key = "Scoped")] public Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.INotificationService notificationService { get; set; }

        [Inject] public ClientScope clientScope { get; set; }

        [Inject] public PendingRecordingInputService pendingRecordingInputService { get; set; }

        /// <summary>
        /// Mirror of the recorder's state used for rendering, kept in step by UpdateIsRecording
        /// rather than read from the service during render.
        /// </summary>
        private bool isRecording = false;


        /// <summary>
        /// Display flags for the two toggles; they start false and are set from the settings
        /// sources in OnInitialized, so they stay false if no settings object or source exists.
        /// </summary>
        private bool isAutoStartRecordEnabled = false;
        private bool isAutoStopRecordEnabled = false;

        /// <summary>
        /// Auto-stop delay shown in the auto-stop toggle label; it is assigned only in
        /// OnInitialized, so later changes to the setting are not reflected while this instance
        /// lives.
        /// </summary>
        private int stopSeconds;

        private bool isAutoRecordPending = false;

        /// <summary>
        /// Starts or stops a recording
        /// </summary>
        private async Task ToggleRecordingAsync()
        {
            // Branches on the service's live state rather than the isRecording field, so a click
            // acts on the real state even if the field has not caught up yet.
            if (RecorderService.IsRecording)
            {
                //stop recording
                await RecorderService.StopRecordingAsync(clientScope.ScopeId, true, false);
            }
            else
            {
                // Starts a recording for whichever tool is current at click time, passing a fixed
                // identifier string.
                await RecorderService.StartRecordingAsync(CurrentToolService.CurrentTool, "39ff70e3-2a5d-401c-b695-dbf450909640");
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Subscribing before reading the current value means a change arriving between the two
            // steps is still delivered; CancelSubscriptionToken ends the subscription.
            RecorderService.IsRecordingObservable.Subscribe(UpdateIsRecording, CancelSubscriptionToken);

            // Seeds the flag so the first render shows the right state even before the observable
            // pushes anything.
            this.isRecording = this.RecorderService.IsRecording;

            ReportSettings reportSettings = SettingsManager.GetSettings<ReportSettings>();
            if (reportSettings is not null)
            {
                // StartWith emits the current setting first, so the flag is set as soon as the
                // subscription starts; the ?. skips subscribing when a source is missing, leaving
                // the flag false.
                reportSettings.IsAutoRecordEnabledSource?.StartWith(reportSettings.IsAutoRecordEnabled).Subscribe(UpdateIsAutoStartRecordingEnabled, CancelSubscriptionToken);
                reportSettings.IsAutoStopRecordEnabledSource?.StartWith(reportSettings.IsAutoStopRecordEnabled).Subscribe(UpdateIsAutoStopRecordingEnabled, CancelSubscriptionToken);
            }

            // Falls back to 60 seconds when no settings object exists, so the auto-stop label is
            // then built with 60.
            stopSeconds = reportSettings?.AutoStopDelaySeconds ?? 60;
        }
        private void UpdateIsRecording(bool newValue)
        {
            // Only a real change triggers a re-render, so repeated equal pushes cost nothing.
            if (this.isRecording != newValue)
            {
                this.isRecording = newValue;
                // StateHasChanged is dispatched through the base class's invoke helper rather than
                // called directly, since observable callbacks may run outside the component's
                // render context.
                base.InvokeAsyncWithCulture(this.StateHasChanged);
            }
        }
        private void UpdateIsAutoStartRecordingEnabled(bool newValue)
        {
            if (this.isAutoStartRecordEnabled != newValue)
            {
                this.isAutoStartRecordEnabled = newValue;
                base.InvokeAsyncWithCulture(this.StateHasChanged);
            }
        }
        /// <summary>
        /// Reads the stored settings, inverts the auto-start flag and saves them; the toggle's
        /// shown state changes only when UpdateIsAutoStartRecordingEnabled receives the new value
        /// from the settings source.
        /// </summary>
        private void ToggleIsAutoStartRecordEnabled()
        {
            ReportSettings reportSettings = SettingsManager.GetSettings<ReportSettings>();

            reportSettings.IsAutoRecordEnabled = !reportSettings.IsAutoRecordEnabled;

            SettingsManager.SaveSettings(reportSettings);
        }


        /// <summary>
        /// Same read-invert-save pattern for auto-stop; the display follows through
        /// UpdateIsAutoStopRecordingEnabled.
        /// </summary>
        private void ToggleIsAutoStopRecordEnabled()
        {
            ReportSettings reportSettings = SettingsManager.GetSettings<ReportSettings>();

            reportSettings.IsAutoStopRecordEnabled = !reportSettings.IsAutoStopRecordEnabled;

            SettingsManager.SaveSettings(reportSettings);
        }

        /// <summary>
        /// Mirrors UpdateIsAutoStartRecordingEnabled for the auto-stop flag, re-rendering only on
        /// change.
        /// </summary>
        private void UpdateIsAutoStopRecordingEnabled(bool newValue)
        {
            if (this.isAutoStopRecordEnabled != newValue)
            {
                this.isAutoStopRecordEnabled = newValue;
                base.InvokeAsync(this.StateHasChanged);
            }
        }

        /// <summary>
        /// Set by the reference capture at the end of BuildRenderTree, so it is null until the
        /// first render completes; the click and exit handlers use ?. for that reason.
        /// </summary>
        private ModalGeneric EditMetadataModal { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Each frame gets a fixed sequence number so the renderer can match frames between
            // renders; the outer div receives the unmatched attributes.
            __builder.OpenElement(0, "div");
            __builder.AddMultipleAttributes(1, AdditionalAttributes);
            __builder.AddAttribute(2, "b-wwpno7nyqe");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "rec-container align-items-center");
            __builder.AddAttribute(5, "b-wwpno7nyqe");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "d-grid align-content-center ms-2");
            __builder.AddAttribute(8, "b-wwpno7nyqe");
            __builder.OpenElement(9, "div");
            // The isRecording class is added only while recording, giving for example "d-grid
            // toggleContainer me-2 isRecording", and an empty suffix otherwise.
            __builder.AddAttribute(10, "class", "d-grid toggleContainer me-2 " + (isRecording ? "isRecording" : string.Empty));
            __builder.AddAttribute(11, "b-wwpno7nyqe");
            __builder.OpenComponent<InputToggle>(12);
            __builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create(this, new Action(ToggleIsAutoStartRecordEnabled)));
            __builder.AddComponentParameter(14, "RemoveMarginStart", true);
            __builder.AddComponentParameter(15, "IsActive", isAutoStartRecordEnabled);
            __builder.AddComponentParameter(16, "TextEnd", (string)R["Recording_Autostart_Short"]);
            __builder.CloseComponent();
            __builder.AddMarkupContent(17, "\n                ");
            __builder.OpenComponent<InputToggle>(18);
            __builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, new Action(ToggleIsAutoStopRecordEnabled)));
            __builder.AddComponentParameter(20, "RemoveMarginStart", true);
            __builder.AddComponentParameter(21, "IsActive", isAutoStopRecordEnabled);
            // The auto-stop label key is passed together with stopSeconds, so the delay read at
            // initialization appears in the text.
            __builder.AddComponentParameter(22, "TextEnd", (string)R["Recording_Autostop_Short", stopSeconds]);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n\r\n        ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "b-wwpno7nyqe");
            // The edit-metadata button exists only while recording; clicking it activates the
            // modal captured further down.
            if (isRecording)
            {
                __builder.OpenComponent<Button>(26);
                __builder.AddComponentParameter(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => { EditMetadataModal?.Activate(); })));
                __builder.AddComponentParameter(28, "Color", ButtonColor.Primary);
                __builder.AddComponentParameter(29, "IsOutlined", true);
                __builder.AddComponentParameter(30, "Icon", "edit");
                __builder.AddComponentParameter(31, "class", "me-2");
                __builder.CloseComponent();
            }
            // One button both starts and stops. Its color, icon and label switch on isRecording,
            // and IsActive is true while recording. OnVerify runs ToggleRecordingAsync, and the
            // button also receives the stop-confirmation title, text and continue label.
            __builder.OpenComponent<Button_Verify>(32);
            __builder.AddComponentParameter(33, "Color", isRecording ? ButtonColor.Danger : ButtonColor.Primary);
            __builder.AddComponentParameter(34, "Icon", isRecording ? "stop" : "fiber_manual_record");
            __builder.AddComponentParameter(35, "IconContinue", "stop");
            __builder.AddComponentParameter(36, "IsButtonOutlined", true);
            __builder.AddComponentParameter(37, "IsActive", isRecording);
            __builder.AddComponentParameter(38, "Title", (string)R["Recording_StopRecordingConfirmation_Title"]);
            __builder.AddComponentParameter(39, "Text", (string)R["Recording_StopRecordingConfirmation_Message"]);
            __builder.AddComponentParameter(40, "ButtonTextContinue", (string)R["Recording_StopRecording"]);
            __builder.AddComponentParameter(41, "ColorContinue", ButtonColor.Danger);
            __builder.AddComponentParameter(42, "OnVerify", EventCallback.Factory.Create(this, new Func<Task>(ToggleRecordingAsync)));
            __builder.AddAttribute(43, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(44, (string)(isRecording ? R["Recording_StopRecording"] : R["Recording_StartRecording"]));
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\n\n");
            // The modal is rendered whatever the recording state, so EditMetadataModal is set
            // after the first render. Its verify button is hidden, its cancel button carries the
            // close label, and the exit event closes it.
            __builder.OpenComponent<ModalGeneric>(46);
            __builder.AddComponentParameter(47, "ExitEvent", EventCallback.Factory.Create<bool>(this, new Action(() => { EditMetadataModal?.Close(); })));
            __builder.AddComponentParameter(48, "TextTitle", (string)R["Metadata_EditMetadata"]);
            __builder.AddComponentParameter(49, "IsLightDismissEnabled", true);
            __builder.AddComponentParameter(50, "IsCloseButtonHidden", false);
            __builder.AddComponentParameter(51, "IsCancelButtonHidden", false);
            __builder.AddComponentParameter(52, "IsVerifyButtonHidden", true);
            __builder.AddComponentParameter(53, "ModalSize", ModalSize.Large);
            __builder.AddComponentParameter(54, "TextButtonCancel", (string)R["Button_Close"]);
            __builder.AddAttribute(55, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<LiveMetadataEdit>(56);
                __builder2.CloseComponent();
            }));
            // Captures the modal instance into EditMetadataModal, which the edit button and the
            // ExitEvent handler use.
            __builder.AddComponentReferenceCapture(57, value => EditMetadataModal = (ModalGeneric)value);
            __builder.CloseComponent();
        }
    }
}
