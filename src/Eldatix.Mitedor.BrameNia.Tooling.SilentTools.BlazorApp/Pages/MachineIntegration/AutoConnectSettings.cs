/*
 * Shows whether automatic connection is enabled as a large On or Off heading inside a Tile, and
 * opens a modal holding AutoConnectForm when the tile's edit event fires. The flag is read from
 * ExternalConnectivitySettings in OnInitialized and refreshed whenever that settings object's
 * UpdatedObservable emits. The modal reference is only captured during rendering, so both the edit
 * handler and FormFinished allow for it being null before the first render. FormFinished closes
 * the modal and requests a re-render once the form reports it is done.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class AutoConnectSettings : SubscribingComponent
    {
        [Inject]
        private ISettingsManager settingsManager { get; set; } = null!;

        private ModalGeneric? AutoConnectModal { get; set; }
        /// <summary>
        /// Cached copy of the setting so rendering never queries the settings manager; it is
        /// written only in OnInitialized and by the update subscription.
        /// </summary>
        private bool IsAutoConnectEnabled;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "placer-mi-autoConnect scrollable");
            // The null-conditional call makes an edit click before the modal reference is captured
            // do nothing instead of throwing.
            builder.AddComponentParameter(2, "EditEvent", EventCallback.Factory.Create(this, () => { AutoConnectModal?.Activate(); }));
            builder.AddComponentParameter(3, "InfoURL", "machine/machineAutoConnect");
            builder.AddComponentParameter(4, "Title", (string)R["Machine_AutoConnectSettings_Title"]);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "h-100 w-100 d-grid place-items-center");
                // The two branches use distinct sequence numbers (8 to 10 and 11 to 13), so the
                // Blazor diff treats switching between On and Off as replacing one heading with
                // the other rather than patching it.
                if (IsAutoConnectEnabled)
                {
                    content.OpenElement(8, "h1");
                    content.AddAttribute(9, "class", "text-uppercase text-success");
                    content.AddContent(10, (string)R["Common_On"]);
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(11, "h1");
                    content.AddAttribute(12, "class", "text-uppercase text-danger");
                    content.AddContent(13, (string)R["Common_Off"]);
                    content.CloseElement();
                }
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\r\n");

            builder.OpenComponent<ModalGeneric>(15);
            builder.AddComponentParameter(16, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(17, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(18, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(19, "ModalSize", ModalSize.Default);
            builder.AddComponentParameter(20, "TextTitle", (string)R["Machine_AutoConnectSettings_Title"]);
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<AutoConnectForm>(22);
                content.AddComponentParameter(23, "FormFinished", new Action(FormFinished));
                content.CloseComponent();
            }));
            // Captures the rendered ModalGeneric instance; Blazor requires this to come after the
            // component's parameters. Until it runs, AutoConnectModal stays null.
            builder.AddComponentReferenceCapture(24, value => AutoConnectModal = (ModalGeneric)value);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            IsAutoConnectEnabled = externalConnectivitySettings.IsAutoConnectEnabled;

            // The emitted value is discarded and the callback rereads the property from the same
            // settings object; the subscription is tied to CancelSubscriptionToken.
            externalConnectivitySettings.UpdatedObservable.Subscribe(_ =>
            {
                SetValue(ref IsAutoConnectEnabled, externalConnectivitySettings.IsAutoConnectEnabled);
            }, CancelSubscriptionToken);
        }

        private void FormFinished()
        {
            if (AutoConnectModal == null)
            {
                return;
            }
            // Closes the modal by clearing IsActive on the captured instance, then asks for a
            // re-render of this component through InvokeAsyncWithCulture.
            AutoConnectModal.IsActive = false;
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }
}
