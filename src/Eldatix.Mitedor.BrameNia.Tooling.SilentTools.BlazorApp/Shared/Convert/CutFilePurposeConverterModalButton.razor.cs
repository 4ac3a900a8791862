/*
 * Renders a button with a cut icon and, after it, a fullscreen modal that hosts
 * CutFilePurposeConverter. During rendering the modal instance is stored in Modal, and the
 * button's click handler calls Activate on it. Because the handler uses a null-conditional call, a
 * click before the modal has been rendered does nothing.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Convert
{
    public class CutFilePurposeConverterModalButton : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture when the modal renders and null until then, which is why
        /// the click handler uses ?.
        /// </summary>
        private ModalGeneric? Modal;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Button>(0);
            builder.AddComponentParameter(1, "Icon", "content_cut");
            // The lambda reads Modal when the click happens, not when this line runs, so it sees
            // the reference captured later in this render.
            builder.AddComponentParameter(2, "onclick", new Action(() => Modal?.Activate()));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(4, "Cut file purpose converter");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n\n");

            builder.OpenComponent<ModalGeneric>(6);
            builder.AddComponentParameter(7, "IsLightDismissEnabled", false);
            // With light dismiss off and the cancel and verify buttons hidden, this modal shows no
            // footer buttons.
            builder.AddComponentParameter(8, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(9, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(10, "IsModalBodyNotUsed", false);
            builder.AddComponentParameter(11, "ModalSize", ModalSize.Fullscreen);
            builder.AddComponentParameter(12, "CssClass", "fullscreenspacer");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<CutFilePurposeConverter>(14);
                content.CloseComponent();
            }));
            // Stores the rendered modal instance so the button's handler can open it.
            builder.AddComponentReferenceCapture(15, value => Modal = (ModalGeneric)value);
            builder.CloseComponent();
        }
    }
}
