/*
 * Renders a form label row made of heading text in a tooltip wrapper, optionally followed by an
 * info icon, and below it a ModalMoreInfo for FilePath. The tooltip text is looked up through R,
 * using Tooltip as the key. When FilePath is non-empty, the modal is rendered and its instance is
 * captured into Info, and the icon's click handler activates it. CSS class lists are built from
 * the boolean parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Form
{
    public class ElementWithInfo : SubscribingComponent
    {
        #region Local variables
        /// <summary>
        /// Assigned only by the reference capture. It stays null while FilePath is empty because
        /// the modal is not rendered then, so the click handler uses ?.
        /// </summary>
        private ModalMoreInfo Info;
        #endregion

        #region Parameters
        [Parameter]
        public bool IsInfoiconHidden { get; set; } = false;

        [Parameter]
        public bool IsRequired { get; set; } = false;

        [Parameter]
        public string Tooltip { get; set; } = string.Empty; // Translation string

        [Parameter]
        public string Text { get; set; } = string.Empty;

        [Parameter]
        public string FilePath { get; set; } = string.Empty;

        [Parameter]
        public string ContainerCssClass { get; set; } = string.Empty;

        [Parameter]
        public bool IsCenter { get; set; } = false;

        [Parameter]
        public bool IsFullWidth { get; set; } = true;

        [Parameter]
        public bool IsTextMuted { get; set; } = false;

        [Parameter]
        public bool IsTextUppercase { get; set; } = false;
        #endregion

        #region Rendering
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // For example, with an empty ContainerCssClass, IsFullWidth true and IsCenter false,
            // this gives "labelInfoContainer  w-100 ". The extra spaces are harmless in a class
            // list.
            builder.AddAttribute(1, "class", "labelInfoContainer " + ContainerCssClass + " " + (IsFullWidth ? "w-100" : "narrow") + " " + (IsCenter ? "center" : string.Empty));
            // Blazor scoped-CSS attribute, repeated on each element so that the component's
            // isolated styles match.
            builder.AddAttribute(2, "b-y35phh212u");
            if (IsCenter)
            {
                builder.AddMarkupContent(3, "<div class=\"do-not-remove\" b-y35phh212u></div>");
            }

            builder.OpenComponent<TooltipWrapper>(4);
            // Tooltip holds a key for R, not display text, and the indexer's result is cast to
            // string.
            builder.AddComponentParameter(5, "Tooltip", (string)R[Tooltip]);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(7, "h4");
                content.AddAttribute(8, "class", "form-label mb-0 " + (IsTextMuted ? "text-muted" : string.Empty) + " " + (IsTextUppercase ? "text-uppercase" : string.Empty));
                content.AddAttribute(9, "b-y35phh212u");
                content.AddContent(10, Text);
                content.CloseElement();
            }));
            builder.CloseComponent();

            // This also checks FilePath, matching the condition below, so the icon never appears
            // without a modal for it to open.
            if (!IsInfoiconHidden && !string.IsNullOrEmpty(FilePath))
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "material-icons ms-1 md-18 icon-clickable");
                // The callback is created with this component as its receiver, so Blazor
                // re-renders it after the click.
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info?.Activate()));
                builder.AddAttribute(14, "b-y35phh212u");
                // The material-icons font draws this ligature text as the icon.
                builder.AddMarkupContent(15, "\n            info_outline\n        ");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Here the modal renders even when IsInfoiconHidden is true. It is placed after the
            // container div, not inside it.
            if (!string.IsNullOrEmpty(FilePath))
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "text-start");
                builder.AddAttribute(18, "b-y35phh212u");
                builder.OpenComponent<ModalMoreInfo>(19);
                builder.AddComponentParameter(20, "FilePath", FilePath);
                builder.AddComponentParameter(21, "IsRequired", IsRequired);
                // Stores the modal instance for the icon's click handler.
                builder.AddComponentReferenceCapture(22, value => Info = (ModalMoreInfo)value);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        #endregion
    }
}
