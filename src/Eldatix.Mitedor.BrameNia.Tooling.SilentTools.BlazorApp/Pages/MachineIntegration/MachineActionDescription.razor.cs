/*
 * Renders a details card for one machine action: its localized name, description and recommended
 * use, the action type in hex and decimal with copy buttons, and the accepted value range. For
 * actions sent to the machine it adds a form that sends the action through the CPC1 machine
 * manager and shows a success or failure icon. For the other direction it shows when the action
 * was last received and with which value. OnInitialized finds the machine manager, fills the
 * last-received state from existing log entries, then subscribes to new log entries and to machine
 * status changes, each tied to CancelSubscriptionToken. The flags written by these callbacks and
 * by SendActionAsync are read on every render to enable the button and pick the icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using System.Linq.Expressions;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Microsoft.Extensions.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class MachineActionDescription : SubscribingComponent
    {
        /// <summary>
        /// Added to every element so scoped CSS selectors match; the same literal also appears
        /// inside the raw markup strings below, so all copies must change together.
        /// </summary>
        private const string CssScope = "b-zkru5phgsf";

        /// <summary>
        /// Start time of the latest matching log entry; null renders the localized "none today"
        /// text instead of a time.
        /// </summary>
        private DateTime? LastUsed = null;
        /// <summary>
        /// Set only for actions that carry a value; while null the last-value row is left out.
        /// </summary>
        private int? LastValue = null;

        [Parameter]
        public ActionMetadata? ActionMetadata { get; set; }

        [Parameter]
        public ActionDirection ActiveDirection { get; set; }

        /// <summary>
        /// The submit button is disabled while the machine is disconnected or while a send awaits
        /// its result, so sends cannot overlap.
        /// </summary>
        private bool CanSendAction => isMachineConnected && !isSendingAction;

        [Inject]
        private IExternalConnectivity ExternalConnectivity { get; set; } = null!;

        [Inject]
        private IMachineService MachineService { get; set; } = null!;

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can diff frames; each branch
        /// uses its own range. ActionMetadata must be set before the first render because it is
        /// dereferenced here without a null check.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddAttribute(2, CssScope);

            // Title
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            builder.AddAttribute(5, CssScope);
            builder.OpenElement(6, "h4");
            builder.AddAttribute(7, CssScope);
            builder.AddContent(8, R[ActionMetadata!.Name]);
            builder.CloseElement();
            builder.CloseElement();

            // Description and recommended use
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row small");
            builder.AddAttribute(12, CssScope);
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, CssScope);
            // Only value-carrying actions pass the minimum and maximum along with the description
            // key.
            if (ActionMetadata.HasValue)
            {
                builder.AddContent(15, R[ActionMetadata.Description, ActionMetadata.MinimumValue, ActionMetadata.MaximumValue]);
            }
            else
            {
                builder.AddContent(16, R[ActionMetadata.Description]);
            }
            builder.CloseElement();
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, CssScope);
            builder.AddContent(20, R["AvailableMachineActions_RecommendedUse_Title.Text"]);
            builder.AddContent(21, " ");
            builder.AddContent(22, R[ActionMetadata.RecommendedUse]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "row text-muted");
            builder.AddAttribute(26, CssScope);

            // Action type and value range
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col small d-flex align-items-center");
            builder.AddAttribute(29, CssScope);
            builder.OpenElement(30, "table");
            builder.AddAttribute(31, CssScope);

            builder.OpenElement(32, "tr");
            builder.AddAttribute(33, CssScope);
            builder.OpenElement(34, "td");
            builder.AddAttribute(35, CssScope);
            builder.AddContent(36, R["AvailableMachineActions_ActionType_Title.Text"]);
            builder.CloseElement();
            builder.OpenElement(38, "td");
            builder.AddAttribute(39, "class", "d-flex");
            builder.AddAttribute(40, CssScope);
            builder.AddMarkupContent(41, "<div b-zkru5phgsf>Hex:</div>");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ms-2");
            builder.AddAttribute(44, CssScope);
            builder.OpenComponent<CopyToClipboard>(45);
            // The "X" format gives uppercase hexadecimal, so this row and the decimal row below
            // show the same code two ways.
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, ActionMetadata.ActionType.ToString("X"))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "tr");
            builder.AddAttribute(50, CssScope);
            builder.AddMarkupContent(51, "<td b-zkru5phgsf></td>");
            builder.OpenElement(52, "td");
            builder.AddAttribute(53, "class", "d-flex");
            builder.AddAttribute(54, CssScope);
            builder.AddMarkupContent(55, "<div b-zkru5phgsf>Dec:</div>");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "ms-2");
            builder.AddAttribute(58, CssScope);
            builder.OpenComponent<CopyToClipboard>(59);
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(content => content.AddContent(61, ActionMetadata.ActionType)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(63, "tr");
            builder.AddAttribute(64, CssScope);
            builder.OpenElement(65, "td");
            builder.AddAttribute(66, CssScope);
            builder.AddContent(67, R["AvailableMachineActions_ActionValue_Title.Text"]);
            builder.CloseElement();
            // Actions without a value show the localized "not used" text instead of a "min - max"
            // range.
            if (ActionMetadata.HasValue)
            {
                builder.OpenElement(68, "td");
                builder.AddAttribute(69, CssScope);
                builder.AddContent(70, ActionMetadata.MinimumValue);
                builder.AddContent(71, " - ");
                builder.AddContent(72, ActionMetadata.MaximumValue);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(73, "td");
                builder.AddAttribute(74, CssScope);
                builder.AddContent(75, R["AvailableMachineActions_ActionValue_NotUsed.Text"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Test form for outgoing actions, last received info otherwise
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col-auto small d-flex align-items-center");
            builder.AddAttribute(79, CssScope);
            // Outgoing actions get the test form; every other direction gets the last-received
            // table.
            if (ActiveDirection == ActionDirection.ToMachine)
            {
                builder.OpenComponent<EditForm>(80);
                // Model is created once per component instance, so an entered value survives
                // re-renders.
                builder.AddComponentParameter(81, "Model", Model);
                builder.AddComponentParameter(82, "class", "text-end");
                // OnValidSubmit fires only after the EditForm validation passes, then runs
                // SendActionAsync.
                builder.AddComponentParameter(83, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SendActionAsync));
                builder.AddAttribute(84, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    // Without a value input, Model.ActionValue keeps whatever it already holds and
                    // that is what SendActionAsync sends.
                    if (ActionMetadata.HasValue)
                    {
                        form.OpenElement(85, "div");
                        form.AddAttribute(86, CssScope);
                        form.OpenElement(87, "label");
                        form.AddAttribute(88, "for", "ActionValue");
                        form.AddAttribute(89, CssScope);
                        form.AddContent(90, R["AvailableMachineActions_ActionValue_Title.Text"]);
                        form.CloseElement();
                        form.CloseElement();

                        // InputNumber needs ValueExpression to build its field identifier for the
                        // EditContext; ValueChanged writes the parsed number back into the model.
                        form.OpenComponent<InputNumber<int>>(92);
                        form.AddAttribute(93, "class", "form-control mb-2");
                        form.AddAttribute(94, "id", "ActionValue");
                        form.AddComponentParameter(95, "Value", Model.ActionValue);
                        form.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Model.ActionValue = value));
                        form.AddComponentParameter(97, "ValueExpression", (Expression<Func<int>>)(() => Model.ActionValue));
                        form.CloseComponent();
                    }

                    form.OpenElement(98, "input");
                    form.AddAttribute(99, "type", "submit");
                    // A false boolean attribute value makes Blazor leave "disabled" out entirely,
                    // which enables the button.
                    form.AddAttribute(100, "disabled", !CanSendAction);
                    form.AddAttribute(101, "class", "btn btn-primary");
                    form.AddAttribute(102, "value", (string)R["AvailableMachineActions_TestButton_Text.Text"]);
                    form.AddAttribute(103, CssScope);
                    form.CloseElement();

                    // Null before the first send and during a send, since SendActionAsync clears
                    // it first, so no icon shows in those states.
                    if (isLastActionSuccessful.HasValue)
                    {
                        form.OpenElement(104, "span");
                        form.AddAttribute(105, "class", "material-icons " + (isLastActionSuccessful.Value ? "link-success" : "link-danger"));
                        form.AddAttribute(106, CssScope);
                        form.AddContent(107, isLastActionSuccessful.Value ? "check_circle_outline" : "highlight_off");
                        form.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(108, "table");
                builder.AddAttribute(109, CssScope);

                builder.OpenElement(110, "tr");
                builder.AddAttribute(111, CssScope);
                builder.OpenElement(112, "td");
                builder.AddAttribute(113, CssScope);
                builder.AddContent(114, R["AvailableMachineActions_LastReceivedTime_Title.Text"]);
                builder.CloseElement();
                builder.OpenElement(116, "td");
                builder.AddAttribute(117, CssScope);
                // Converts to local time and formats with the general "G" pattern in the PC
                // culture; with no entry the localized fallback text is shown.
                builder.AddContent(118, LastUsed?.ToLocalTime().ToString("G", IAppCulture.PcCulture) ?? (string)R["AvailableMachineActions_LastReceivedTime_NoneToday"]);
                builder.CloseElement();
                builder.CloseElement();

                if (LastValue.HasValue)
                {
                    builder.OpenElement(119, "tr");
                    builder.AddAttribute(120, CssScope);
                    builder.OpenElement(121, "td");
                    builder.AddAttribute(122, CssScope);
                    builder.AddContent(123, R["AvailableMachineActions_LastReceivedValue_Title.Text"]);
                    builder.CloseElement();
                    builder.OpenElement(125, "td");
                    builder.AddAttribute(126, CssScope);
                    builder.OpenElement(127, "input");
                    builder.AddAttribute(128, "class", "form-control");
                    // Added with no value so the field is read-only and only displays the last
                    // received value.
                    builder.AddAttribute(129, "readonly");
                    builder.AddAttribute(130, "value", LastValue);
                    builder.AddAttribute(131, CssScope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "<br b-zkru5phgsf>");
        }

        /// <summary>
        /// Finds the machine manager, loads the last matching log entry, then subscribes to new
        /// entries and status changes; an early return skips every later step.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // With no metadata nothing is subscribed, so the component never updates afterwards.
            if (ActionMetadata is null)
            {
                return;
            }

            // Takes the first external service that implements IMachineManagerCpc1; when none
            // exists SendActionAsync does nothing.
            machineManagerCpc1 = ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();
            var machineLogger = machineManagerCpc1?.Logger;

            // Returning here also skips the status subscription, so isMachineConnected stays false
            // and the send button stays disabled.
            if (machineLogger is null)
            {
                return;
            }

            // Picks the first entry, in the order the logger returns them, whose type matches and
            // whose status and result are both positive as integers. This seed matches on
            // ActionType only, while the live subscription that follows also requires the same
            // ActionClass.
            var latest = machineLogger.GetLogEntries(-1).FirstOrDefault(a => a.ActionType == ActionMetadata.ActionType && (int)a.Status > 0 && (int)a.Result > 0);
            if (latest is not null)
            {
                UpdateFromLogEntry(latest);
            }

            machineLogger.NewLogEntry
                .Where(e => e.ActionType == ActionMetadata.ActionType && e.ActionClass == ActionMetadata.ActionClass)
                .Subscribe(UpdateFromLogEntry, CancelSubscriptionToken);

            // Used to disable send button if the machine is disconnected
            isMachineConnected = MachineService.Status > MachineStatus.Disconnected;
            // Any status ordered above Disconnected counts as connected; SetValue updates the
            // field through the reference and the token ends the subscription with the component.
            MachineService.StatusSource.Subscribe(s => SetValue(ref isMachineConnected, s > MachineStatus.Disconnected), CancelSubscriptionToken);
        }

        /// <summary>
        /// Runs once from OnInitialized and again for every matching new log entry.
        /// </summary>
        private void UpdateFromLogEntry(LogEntry logEntry)
        {
            LastUsed = logEntry.Start;

            // For actions without a value LastValue stays null, so the value row stays hidden.
            if (ActionMetadata?.HasValue ?? false)
            {
                LastValue = logEntry.ActionValue;
            }

            // StateHasChanged goes through InvokeAsyncWithCulture because this callback may arrive
            // from the log entry stream rather than from the component's own dispatcher.
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Marks the send as running and clears the old result, which disables the button and hides
        /// the icon. It then waits for the request to finish and records whether it succeeded.
        /// </summary>
        private async Task SendActionAsync()
        {
            if (machineManagerCpc1 is not null && ActionMetadata is not null)
            {
                SetValue(ref isSendingAction, true);
                SetValue(ref isLastActionSuccessful, null);

                // Sends the type, the form value and the class; the returned request completes
                // separately, so it is awaited again below.
                IActionRequest test = await machineManagerCpc1.SendActionAsync(ActionMetadata.ActionType, Model.ActionValue, ActionMetadata.ActionClass);
                await test.WaitAsync();

                // Any result other than Success counts as a failure and shows the red icon.
                var isSuccessful = test.Result == ActionRequestResult.Success;

                SetValue(ref isLastActionSuccessful, isSuccessful);
                // Cleared only after the result is stored, so the button re-enables together with
                // the new icon.
                SetValue(ref isSendingAction, false);
            }
        }

        /// <summary>
        /// Starts false and is set from the machine status right after the log subscription is made
        /// in OnInitialized.
        /// </summary>
        private bool isMachineConnected = false;
        private bool isSendingAction = false;
        /// <summary>
        /// Three states: null means no result yet or a send in progress, true is success, false is
        /// any other result.
        /// </summary>
        private bool? isLastActionSuccessful = null;
        /// <summary>
        /// Filled in OnInitialized; null when no external service implements IMachineManagerCpc1.
        /// </summary>
        private IMachineManagerCpc1? machineManagerCpc1;
        /// <summary>
        /// Holds the value typed into the form; SendActionAsync reads ActionValue from it.
        /// </summary>
        private TestActionModel Model { get; } = new();
    }
}
