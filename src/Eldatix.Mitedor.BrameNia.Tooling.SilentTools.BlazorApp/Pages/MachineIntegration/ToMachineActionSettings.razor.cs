/*
 * Shows a tile for two machine action settings and a modal with toggle rows for "system
 * unavailable" and "supply voltage low". OnParametersSet loads ToolsMachineSettings from the
 * injected ISettingsManager and copies its two flags into local fields. The modal's rows flip only
 * those fields. On Save the fields are written into the loaded settings object and persisted
 * through SaveSettings, and on Cancel they are restored from it. The tile's edit event opens the
 * modal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class ToMachineActionSettings : SubscribingComponent
    {
        [Inject] public required ISettingsManager SettingsManager { get; set; }
        
        /// <summary>
        /// Loaded in OnParametersSet. HandleEditModalExit uses it both as the save target and as
        /// the source when restoring on cancel.
        /// </summary>
        private ToolsMachineSettings Settings { get; set; } = null!;
        /// <summary>
        /// Working values for the two toggles. They differ from Settings only while the modal holds
        /// unsaved edits.
        /// </summary>
        private bool SendSystemUnavailable = false;
        private bool SendSupplyVoltageLow = false;

        /// <summary>
        /// Set by the reference capture during render and null before the first render, hence the
        /// ?. calls.
        /// </summary>
        private ModalGeneric EditModal { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            RenderFragment tileContent = content =>
                content.AddMarkupContent(6, "<div class=\"w-100 h-100 w-limit-22 align-content-center align-self-center\"><div class=\"d-flex justify-content-center text-muted\"><span class=\"material-icons text-primary md-24\">bramenia</span>\n            <span class=\"material-icons md-24\">arrow_right_alt</span>\n            <span class=\"material-icons md-24\">machine</span>\n            <span class=\"material-icons md-24\">arrow_right_alt</span>\n            <span class=\"material-icons text-primary md-24\">bramenia</span></div></div>");

            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "placer-mi-action-settings");
            builder.AddComponentParameter(2, "InfoURL", "machine/actionsettings");
            builder.AddComponentParameter(3, "EditEvent", EventCallback.Factory.Create(this, () => { EditModal?.Activate(); }));
            builder.AddComponentParameter(4, "Title", (string)R["Machine_ToMachineActionsSettings_Title"]);
            builder.AddAttribute(5, "ChildContent", tileContent);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n\n");

            RenderFragment modalContent = content =>
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "d-flex flex-column");

                content.OpenElement(17, "div");
                content.AddAttribute(18, "class", "settingsContainer mb-1 mx-3");
                // The click handler sits on the whole row, and the InputToggle below receives only
                // IsActive. A click on the row is what flips the flag.
                content.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SendSystemUnavailable = !SendSystemUnavailable; }));
                content.OpenElement(20, "div");
                content.AddAttribute(21, "class", "gc-span-2");
                content.AddContent(22, (string)R["MachineAction_SystemUnavailable_Name"]);
                content.CloseElement();
                content.AddMarkupContent(23, "\n            ");
                content.OpenComponent<InputToggle>(24);
                content.AddComponentParameter(25, "IsActive", SendSystemUnavailable);
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(26, "\n\n        ");

                content.OpenElement(27, "div");
                content.AddAttribute(28, "class", "settingsContainer mb-1 mx-3");
                // Same row pattern as above, for the supply-voltage flag.
                content.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SendSupplyVoltageLow = !SendSupplyVoltageLow; }));
                content.OpenElement(30, "div");
                content.AddAttribute(31, "class", "gc-span-2");
                content.AddContent(32, (string)R["MachineAction_SupplyVoltageLow_Name"]);
                content.CloseElement();
                content.AddMarkupContent(33, "\n            ");
                content.OpenComponent<InputToggle>(34);
                content.AddComponentParameter(35, "IsActive", SendSupplyVoltageLow);
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();
            };

            builder.OpenComponent<ModalGeneric>(8);
            builder.AddComponentParameter(9, "ModalSize", ModalSize.Large);
            builder.AddComponentParameter(10, "ExitEvent", EventCallback.Factory.Create<bool>(this, HandleEditModalExit));
            builder.AddComponentParameter(11, "TextButtonCancel", (string)R["Button_Cancel"]);
            builder.AddComponentParameter(12, "TextButtonVerify", (string)R["Button_Save"]);
            builder.AddComponentParameter(13, "TextTitle", (string)R["Machine_ToMachineActionsSettings_Edit"]);
            builder.AddAttribute(14, "ChildContent", modalContent);
            builder.AddComponentReferenceCapture(36, modal => EditModal = (ModalGeneric)modal);
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs on every parameter update, not only the first. Each run reloads the settings and
        /// overwrites both working flags with the stored values.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            this.Settings = this.SettingsManager.GetSettings<ToolsMachineSettings>();

            this.SendSystemUnavailable = this.Settings.SendSystemUnavailable;
            this.SendSupplyVoltageLow = this.Settings.SendSupplyVoltageLow;
        }
        /// <summary>
        /// On Save, the flags are copied into Settings and persisted. On Cancel they are reset from
        /// Settings, because opening the modal does not re-seed them; without the reset, the next
        /// opening would show the discarded edits. The modal closes either way.
        /// </summary>
        void HandleEditModalExit(bool isVerified)
        {
            if(isVerified)
            {
                this.Settings.SendSystemUnavailable = this.SendSystemUnavailable;
                this.Settings.SendSupplyVoltageLow = this.SendSupplyVoltageLow;

                this.SettingsManager.SaveSettings(this.Settings);
            }
            else
            {
                this.SendSystemUnavailable = this.Settings.SendSystemUnavailable;
                this.SendSupplyVoltageLow = this.Settings.SendSupplyVoltageLow;
            }

            EditModal?.Close();
        }
    }
}
