/*
 * Renders a form label with an optional info icon that opens a ModalMoreInfo dialog for the given
 * FilePath. The modal component is rendered after the label container only when FilePath is
 * non-empty, and its instance is captured into Info after rendering. The icon's click handler
 * calls Activate on that captured instance. The icon also needs IsInfoiconHidden to be false, so
 * hiding the icon still renders the modal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Form
{
    public class LabelWithInfo : SubscribingComponent
    {
        #region Local variables
        /// <summary>
        /// Set by the reference capture and null until the modal has rendered, hence the
        /// null-conditional call in the icon handler.
        /// </summary>
        ModalMoreInfo Info;
        #endregion

        #region Parameters
        [Parameter]
        public bool IsInfoiconHidden { get; set; } = false;

        [Parameter]
        public bool IsRequired { get; set; } = false;

        [Parameter]
        public string Text { get; set; } = string.Empty;

        [Parameter]
        public string For { get; set; } = string.Empty;

        [Parameter]
        public string FilePath { get; set; } = string.Empty;

        [Parameter]
        public bool IsFullWidth { get; set; } = true;

        [Parameter]
        public bool IsCenter { get; set; } = false;

        [Parameter]
        public bool IsTextMuted { get; set; } = true;

        [Parameter]
        public bool IsTextUppercase { get; set; } = false;
        #endregion

        #region Rendering
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Example: IsFullWidth false and IsCenter true give "labelInfoContainer narrow
            // center"; with the defaults the string ends in a space.
            builder.AddAttribute(1, "class", "labelInfoContainer " + (IsFullWidth ? "w-100" : "narrow") + " " + (IsCenter ? "center" : string.Empty));
            // This scope attribute is repeated on each element so the component's isolated CSS
            // applies to it.
            builder.AddAttribute(2, "b-dx1n88ezjz");
            if (IsCenter)
            {
                builder.AddMarkupContent(3, "<div class=\"do-not-remove\" b-dx1n88ezjz></div>");
            }

            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "for", For);
            builder.AddAttribute(6, "class", "form-label " + (IsTextMuted ? "text-muted" : string.Empty) + " " + (IsTextUppercase ? "text-uppercase" : string.Empty));
            builder.AddAttribute(7, "b-dx1n88ezjz");
            builder.AddContent(8, Text);
            builder.CloseElement();

            if (!IsInfoiconHidden && !string.IsNullOrEmpty(FilePath))
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "material-icons md-18 icon-clickable");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info?.Activate()));
                builder.AddAttribute(12, "b-dx1n88ezjz");
                builder.AddMarkupContent(13, "    \n            info_outline\n        ");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(FilePath))
            {
                builder.OpenComponent<ModalMoreInfo>(14);
                builder.AddComponentParameter(15, "FilePath", FilePath);
                // IsRequired is only forwarded to the modal; the label itself shows no required
                // marker.
                builder.AddComponentParameter(16, "IsRequired", IsRequired);
                builder.AddComponentReferenceCapture(17, value => Info = (ModalMoreInfo)value);
                builder.CloseComponent();
            }
        }
        #endregion
    }
}
