/*
 * Shows a settings tile with the time of the last deflection calibration and a button that opens a
 * fullscreen modal hosting the calibration workflow. The button handler and the embedded
 * workflow's exit callback both act on the modal through the reference captured during rendering,
 * so they only work after the first render has assigned it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

#pragma warning disable BL0005

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public class CalibrateDeflection : SubscribingComponent
    {
        [Parameter] public ClientBackend.Processing.ILoadSource LoadSource { get; set; } = default!;

        /// <summary>
        /// Assigned by the reference capture at the end of BuildRenderTree; it is null until the
        /// component has rendered once.
        /// </summary>
        private ModalGeneric? calibrationModal { get; set; }

        /// <summary>
        /// The null-conditional call makes a click before the first render do nothing instead of
        /// throwing.
        /// </summary>
        private void HandleBottonClick()
        {
            calibrationModal?.Activate();
        }

        /// <summary>
        /// Sequence numbers are fixed literals that the renderer uses to diff frames between
        /// renders, so they must stay constant and not be computed at run time.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-settings-Deflection");
            builder.AddComponentParameter(2, "Title", (string)R["LiveView_WidgetDeflection.Title"]);
            builder.AddComponentParameter(3, "InfoURL", "settings/deflection");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(tileBuilder =>
            {
                tileBuilder.OpenElement(5, "div");
                tileBuilder.AddAttribute(6, "class", "h-100 w-100 d-grid place-items-center");

                tileBuilder.OpenElement(7, "div");
                tileBuilder.AddAttribute(8, "class", "text-center");

                tileBuilder.OpenElement(9, "p");
                tileBuilder.AddAttribute(10, "class", "small text-muted mb-3");
                // A null LastDeflectionCalibration falls back to the "Unknown" entry. Otherwise
                // the value is converted to local time and formatted with the "G" pattern (short
                // date plus long time) in IAppCulture.PcCulture before it is inserted into the
                // "Common_LastCalibrated" text.
                var lastCalibrated = LoadSource.LastDeflectionCalibration?.ToLocalTime().ToString("G", IAppCulture.PcCulture)
                    ?? (string)R["Unknown"];
                tileBuilder.AddContent(11, (string)R["Common_LastCalibrated", lastCalibrated]);
                tileBuilder.CloseElement();

                tileBuilder.OpenComponent<Button>(12);
                tileBuilder.AddComponentParameter(13, "Color", ButtonColor.Primary);
                tileBuilder.AddComponentParameter(14, "Icon", "tune");
                tileBuilder.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBottonClick));
                tileBuilder.AddComponentParameter(16, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddContent(17, (string)R["DeflectionCalibration_RedoCalibration.Text"]);
                }));
                tileBuilder.CloseComponent();

                tileBuilder.CloseElement();
                tileBuilder.CloseElement();
            }));
            builder.CloseComponent();

            // Light dismiss is turned off and the close, cancel and verify buttons are hidden,
            // which leaves the calibration component's ExitEvent as the way this code closes the
            // modal.
            builder.OpenComponent<ModalGeneric>(18);
            builder.AddComponentParameter(19, "IsLightDismissEnabled", false);
            builder.AddComponentParameter(20, "IsCloseButtonHidden", true);
            builder.AddComponentParameter(21, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(22, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(23, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(24, "CssClass", "fullscreenspacer");
            builder.AddComponentParameter(25, "ModalSize", ModalSize.Fullscreen);
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                modalBuilder.OpenComponent<DeflectionCalibration.DeflectionCalibration>(27);
                // The exit callback sets IsActive directly on the captured modal, relying on the
                // reference from the capture below, which is already set by the time the modal
                // content can raise it.
                modalBuilder.AddComponentParameter(28, "ExitEvent",
                    EventCallback.Factory.Create(this, () => { calibrationModal!.IsActive = false; }));
                modalBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(29, value => calibrationModal = (ModalGeneric)value);
            builder.CloseComponent();
        }
    }
}
