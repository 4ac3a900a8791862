/*
 * Shows the tool's current or pending name on a tile and lets the user edit the part after a fixed
 * prefix in a modal form. OnParametersSet seeds the displayed name from SetName, preferring its
 * pending name, and subscribes to PendingName so later changes refresh the tile. Validation runs
 * through an EditContext whose custom message store checks the prefixed name against SetName's
 * length and character rules. A valid submit hands the unprefixed text to TrySetToolNameAsync,
 * while cancel or any modal exit reloads the text from SetName. When a name is pending, a restart
 * button appears that calls SetName.RebootAsync and is disabled while the recorder is recording.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Logging;
using Log = Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;

#pragma warning disable BL0005

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public class SetToolName : SubscribingComponent
    {
        /// <summary>
        /// Only consulted for IsRecording, which disables the restart button.
        /// </summary>
        [Inject] public required IDataModelRecorderService recorder { get; set; }
        /// <summary>
        /// Supplies the name, the pending name, the prefix and device name filters, the validation
        /// rules, renaming and reboot.
        /// </summary>
        [EditorRequired][Parameter] required public ISetToolName SetName { get; set; }
        [Parameter] public bool IsReadOnly { get; set; }
        /// <summary>
        /// toolIdentification is the editable text without the prefix and is what gets validated
        /// and submitted; toolName is the full name shown on the tile.
        /// </summary>
        private string toolIdentification = "";
        private string toolName = string.Empty;
        private ModalGeneric? SetToolNameModal { get; set; }
        private EditContext? editContext;
        private ValidationMessageStore? messageStore;
        /// <summary>
        /// isRestarting is set only in Restart; isToolNamePendingRestart mirrors whether
        /// PendingName has a non-empty Output.
        /// </summary>
        bool isRestarting;
        bool isToolNamePendingRestart;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Validation messages are keyed by the field expression () => toolIdentification
            // rather than by this model object, so the message store entries line up with the
            // input and ValidationMessage below.
            editContext = new EditContext(toolIdentification);
            editContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
            // Every field change triggers full validation, so messages update as soon as the input
            // reports a change instead of waiting for submit.
            editContext.OnFieldChanged += ((sender, args) => { editContext?.Validate(); });
            editContext.OnValidationRequested += HandleValidationRequested;
            messageStore = new ValidationMessageStore(editContext);
        }

        /// <summary>
        /// The store is cleared first, so only the current problems remain. The three checks run
        /// independently and can report several messages at once.
        /// </summary>
        private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs e)
        {
            if (messageStore == null)
                return;

            messageStore.Clear();

            if (String.IsNullOrEmpty(toolIdentification))
            {
                messageStore.Add(() => toolIdentification, R["Input_Required"]);
            }

            // Length and characters are checked on the prefixed form, so the prefix and its
            // separating space count as well; with prefix "XY" and "Tool1" the checked text is "XY
            // Tool1", 8 characters.
            if (!SetName.IsToolNameLengthValid(PrefixedName(toolIdentification), out int maxLength))
            {
                messageStore.Add(() => toolIdentification, R["ToolName_TooLong", maxLength]);
            }

            if (SetName.IsInvalidCharInToolName(PrefixedName(toolIdentification), out string invalid))
            {
                messageStore.Add(() => toolIdentification, R["ToolName_Invalid", invalid]);
            }
        }

        /// <summary>
        /// Strict comparison against 13: a 12-character name passes and a 13-character name fails,
        /// with 13 reported through maxLength.
        /// </summary>
        private bool IsToolNameLengthValid(string toolName, out int maxLength)
        {
            maxLength = 13;
            return toolName.Length < maxLength;
        }
        /// <summary>
        /// Returns true when the name contains either ';' or '.', and reports that character set
        /// through invalid.
        /// </summary>
        private bool IsInvalidCharInToolName(string toolName, out string invalid)
        {

            invalid = ";.";
            if (toolName.IndexOfAny(invalid.ToCharArray()) != -1)
                return true;
            return false;
        }

        /// <summary>
        /// Runs on every parameter update, re-seeding the text from SetName and validating
        /// immediately, so stale messages from earlier input are recomputed.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            Log.Log.Write(LogLevel.Debug, "SetToolName OnParametersSet()");

            if (SetName != null)
            {
                // A non-null pending Output wins over the active Name, so the tile shows the name
                // that takes effect after a restart.
                UpdateToolName(SetName.PendingName.Output ?? SetName.Name);
                UpdateIsToolNamePendingRestart();

                editContext?.Validate();

                SetName.PendingName.Subscribe(PendingName_OnNext, CancelSubscriptionToken);
            }
            else
            {
                // Without SetName the editable text is cleared; toolName keeps its previous value.
                toolIdentification = "";
            }
        }

        private void ShowEditModal()
        {
            SetToolNameModal?.Activate();
        }

        void HideModal()
        {
            if (SetToolNameModal is not null)
                SetToolNameModal.IsActive = false;
        }

        /// <summary>
        /// An empty or null pending name means nothing is pending, so the display falls back to the
        /// active Name, or to an empty string when SetName is null.
        /// </summary>
        private void PendingName_OnNext(string newName)
        {
            Log.Log.Write(LogLevel.Debug, "New pending tool name: {0}", newName);

            if (!String.IsNullOrEmpty(newName))
                UpdateToolName(newName);
            else
                UpdateToolName(SetName?.Name ?? String.Empty);

            UpdateIsToolNamePendingRestart();

            // The handler is driven by the subscription rather than by a UI event, so the
            // re-render is requested through InvokeAsyncWithCulture instead of calling
            // StateHasChanged inline.
            this.InvokeAsyncWithCulture(() => this.StateHasChanged());
        }

        /// <summary>
        /// The modal closes before the rename is awaited. This method does not update toolName or
        /// the pending flag; those change when PendingName_OnNext runs.
        /// </summary>
        private async void HandleValidFormSubmitAsync()
        {
            HideModal();
            if (SetName is not null)
            {
                await SetName.TrySetToolNameAsync(toolIdentification);
            }
        }

        /// <summary>
        /// Discards the edit by reloading the text from SetName exactly as OnParametersSet does,
        /// then validates again so the messages match the restored value.
        /// </summary>
        private void HandleFormCancel()
        {
            HideModal();

            if (SetName is not null)
            {
                UpdateToolName(SetName.PendingName.Output ?? SetName.Name);
                UpdateIsToolNamePendingRestart();
            }
            else
            {
                toolIdentification = "";
            }

            editContext?.Validate();

            this.InvokeAsyncWithCulture(() => this.StateHasChanged());
        }

        /// <summary>
        /// Keeps the full display name and its unprefixed editable part in step.
        /// </summary>
        private void UpdateToolName(string name)
        {
            toolName = name;
            toolIdentification = RemoveNamePrefix(name);
        }

        private void UpdateIsToolNamePendingRestart()
        {
            isToolNamePendingRestart = !String.IsNullOrEmpty(SetName?.PendingName.Output);
        }

        /// <summary>
        /// isVerified is ignored, so any exit from the modal is handled like Cancel and drops
        /// unsaved input.
        /// </summary>
        private void HandleSetToolNameModalResponse(bool isVerified)
        {
            HandleFormCancel();
        }

        /// <summary>
        /// Nothing shown resets isRestarting, so after one click the restart button stays disabled
        /// for this component's lifetime.
        /// </summary>
        private async void Restart()
        {
            isRestarting = true;
            if (SetName is not null)
            {
                await SetName.RebootAsync();
            };
        }

        /// <summary>
        /// Joins the prefix and the name with one space; a null prefix still leaves the leading
        /// space, for example " Tool1".
        /// </summary>
        private string PrefixedName(string name)
        {
            return $"{SetName?.ToolNamePrefix} {name}";
        }

        /// <summary>
        /// Requires SetName to be non-null once the name is non-empty. The first device filter the
        /// name starts with is cut off and the rest is trimmed, so filter "XY" turns "XY Tool1"
        /// into "Tool1". With no matching filter the name is returned whole.
        /// </summary>
        private string RemoveNamePrefix(string name)
        {
            if (String.IsNullOrEmpty(name))
                return name;

            foreach (var deviceFilter in SetName.DeviceNameFilters)
            {
                if (name.StartsWith(deviceFilter))
                    return name.Substring(deviceFilter.Length).Trim();
            }

            return name;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-settings-ToolName");
            // Without SetName, or when read-only, the tile gets a callback with no delegate, so
            // the edit action cannot open the modal.
            builder.AddComponentParameter(2, "EditEvent",
                EventCallback.Factory.Create(this, SetName == null || IsReadOnly ? null : (Action)ShowEditModal));
            builder.AddComponentParameter(3, "InfoURL", "settings/toolname");
            builder.AddComponentParameter(4, "Title", (string)R["Settings_WidgetToolName.Title"]);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tileBuilder =>
            {
                tileBuilder.OpenElement(6, "div");
                tileBuilder.AddAttribute(7, "class", "card-body d-grid place-items-center");

                tileBuilder.OpenElement(8, "h5");
                tileBuilder.AddAttribute(9, "class");
                tileBuilder.AddContent(10, toolName);
                tileBuilder.CloseElement();

                // The restart button and its notice render only while a name is pending.
                if (isToolNamePendingRestart)
                {
                    tileBuilder.OpenElement(11, "button");
                    tileBuilder.AddAttribute(12, "class", "btn btn-secondary");
                    // The disabled state is worked out at render time, so a change in recording
                    // state shows only after the next render.
                    tileBuilder.AddAttribute(13, "disabled", isRestarting || recorder.IsRecording);
                    tileBuilder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restart));
                    tileBuilder.AddContent(15, (string)R["Common_Restart"]);
                    tileBuilder.CloseElement();

                    tileBuilder.OpenElement(16, "small");
                    tileBuilder.AddAttribute(17, "class", "text-muted");
                    tileBuilder.AddContent(18, (string)R["Settings_Notification_ToolRestartRequired_Text"]);
                    tileBuilder.CloseElement();
                }

                tileBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<ModalGeneric>(19);
            builder.AddComponentParameter(20, "ExitEvent", EventCallback.Factory.Create<bool>(this, HandleSetToolNameModalResponse));
            builder.AddComponentParameter(21, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(22, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(23, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(24, "ModalSize", ModalSize.Small);
            builder.AddComponentParameter(25, "TextTitle", (string)R["Settings_WidgetToolName.Title"]);
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                // OnValidSubmit fires only when validation of editContext succeeds, and that
                // validation runs HandleValidationRequested.
                modalBuilder.OpenComponent<EditForm>(27);
                modalBuilder.AddComponentParameter(28, "EditContext", editContext);
                modalBuilder.AddComponentParameter(29, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidFormSubmitAsync));
                modalBuilder.AddComponentParameter(30, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                {
                    formBuilder.OpenComponent<DataAnnotationsValidator>(31);
                    formBuilder.CloseComponent();

                    formBuilder.OpenElement(32, "div");
                    formBuilder.AddAttribute(33, "class", "modal-body");

                    formBuilder.OpenElement(34, "div");
                    formBuilder.AddAttribute(35, "class", "mb-3");

                    formBuilder.OpenElement(36, "label");
                    formBuilder.AddAttribute(37, "for", "inputName");
                    formBuilder.AddAttribute(38, "class", "form-label text-muted");
                    formBuilder.AddContent(39, (string)R["Settings_WidgetToolName.Title"]);
                    formBuilder.CloseElement();

                    formBuilder.OpenElement(40, "div");
                    formBuilder.AddAttribute(41, "class", "input-group has-validation");

                    formBuilder.OpenElement(42, "span");
                    formBuilder.AddAttribute(43, "class", "input-group-text");
                    // The prefix is shown as a fixed add-on, so the user edits only the
                    // identification part that PrefixedName later joins to it.
                    formBuilder.AddContent(44, SetName?.ToolNamePrefix);
                    formBuilder.CloseElement();

                    formBuilder.OpenComponent<InputText>(45);
                    formBuilder.AddComponentParameter(46, "class", "form-control");
                    formBuilder.AddComponentParameter(47, "id", "inputName");
                    // Value, ValueChanged and ValueExpression together form the two-way binding.
                    // The expression is what lets InputText raise field changes on editContext
                    // under the same identifier the message store uses.
                    formBuilder.AddComponentParameter(48, "Value", toolIdentification);
                    formBuilder.AddComponentParameter(49, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => toolIdentification = value));
                    formBuilder.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => toolIdentification));
                    formBuilder.CloseComponent();

                    formBuilder.OpenComponent<ValidationMessage<string>>(51);
                    // Uses the same expression as the input, so the messages added in
                    // HandleValidationRequested appear here.
                    formBuilder.AddComponentParameter(52, "For", (Expression<Func<string>>)(() => toolIdentification));
                    formBuilder.AddAttribute(53, "class", "invalid-feedback");
                    formBuilder.CloseComponent();

                    formBuilder.AddMarkupContent(54, "<div class=\"invalid-feedback\"></div>");
                    formBuilder.CloseElement();

                    // The restart hint appears in the form only when no restart is already
                    // pending, because the tile already shows it in that case.
                    if (!isToolNamePendingRestart)
                    {
                        formBuilder.OpenElement(55, "div");
                        formBuilder.AddAttribute(56, "class", "text-muted mt-1 small");
                        formBuilder.AddContent(57, (string)R["Settings_Notification_ToolRestartRequired_Text"]);
                        formBuilder.CloseElement();
                    }

                    formBuilder.CloseElement();
                    formBuilder.CloseElement();

                    formBuilder.OpenElement(58, "div");
                    formBuilder.AddAttribute(59, "class", "modal-footer");

                    formBuilder.OpenComponent<Button>(60);
                    formBuilder.AddComponentParameter(61, "Icon", "close");
                    formBuilder.AddComponentParameter(62, "Color", ButtonColor.Secondary);
                    formBuilder.AddComponentParameter(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFormCancel));
                    formBuilder.AddComponentParameter(64, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(65, (string)R["Button_Cancel"]);
                    }));
                    formBuilder.CloseComponent();

                    formBuilder.OpenComponent<Button>(66);
                    formBuilder.AddComponentParameter(67, "Icon", "save");
                    // A submit-type button makes the EditForm validate and, if valid, call
                    // HandleValidFormSubmitAsync.
                    formBuilder.AddComponentParameter(68, "Type", ButtonType.Submit);
                    formBuilder.AddComponentParameter(69, "Color", ButtonColor.Primary);
                    formBuilder.AddComponentParameter(70, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(71, (string)R["Button_Save"]);
                    }));
                    formBuilder.CloseComponent();

                    formBuilder.CloseElement();
                }));
                modalBuilder.CloseComponent();
            }));
            // Stores the modal reference that ShowEditModal and HideModal use; it is null until
            // the first render.
            builder.AddComponentReferenceCapture(72, value => SetToolNameModal = (ModalGeneric)value);
            builder.CloseComponent();
        }
    }
}
