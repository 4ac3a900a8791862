/*
 * Renders a clickable material icon in a tooltip wrapper that reflects on, off, busy and disabled
 * states. Classes and the inline color are chosen from IsActive, IsBusy and IsDisabled on each
 * render, and clicks are passed to OnClick unless the control is disabled. The parent owns the
 * state: this component never changes IsActive itself.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class ToggleIcon : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            // Adds "active" and "disabled" classes for styling; disabled only changes the look
            // here, and the click is blocked in handleToggle.
            __builder.AddAttribute(1, "class", "toggleButtonContainer " + (IsActive ? " active " : "") + " " + (IsDisabled ? " disabled " : ""));
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, handleToggle));
            // Busy leaves the color empty so the isBusy class can style the icon; otherwise
            // ColorOn when active and ColorOff when not.
            __builder.AddAttribute(3, "style", "color: " + (IsBusy ? string.Empty : IsActive ? ColorOn : ColorOff) + ";");
            __builder.OpenComponent<TooltipWrapper>(4);
            __builder.AddComponentParameter(5, "Tooltip", Tooltip);
            __builder.AddComponentParameter(6, "Placement", "top");
            __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(8, "span");
                // Icon holds the ligature name, which the material-icons font draws as a glyph;
                // the default is crop_free.
                __builder2.AddAttribute(9, "class", "material-icons md-20 mx-2 " + (IsBusy ? "isBusy" : string.Empty));
                __builder2.AddContent(10, Icon);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        private void handleToggle()
        {
            // The click still reaches here when disabled, so OnClick is skipped explicitly; the
            // callback is not awaited.
            if (!IsDisabled)
            {
                _ = OnClick.InvokeAsync();
            }
        }

        [Parameter]
        public bool IsActive { get; set; }

        [Parameter]
        public bool IsBusy { get; set; }

        [Parameter]
        public bool IsDisabled { get; set; }

        [Parameter]
        public string Tooltip { get; set; } = string.Empty;

        [Parameter]
        public string Icon { get; set; } = "crop_free";

        [Parameter]
        public string ColorOff { get; set; } = $"{Color.IncludeVarString(Color.gray_500_VAR)}";

        [Parameter]
        public string ColorOn { get; set; } = $"{Color.IncludeVarString(Color.primary_VAR)}";

        [Parameter]
        public EventCallback OnClick { get; set; }

        [Parameter]
        public string CssClass { get; set; } = string.Empty;
    }
}
