/*
 * Renders a close button as a bare button element whose content is the "close" icon text. A click
 * invokes OnClickEvent and is stopped from propagating, so click handlers on enclosing elements,
 * such as a modal's background, do not also run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    // Close (x) button in the upper right corner of its container, e.g. a modal.
    public class ButtonClose : ComponentBase
    {
        [Parameter]
        public EventCallback OnClickEvent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn-close-corner material-icons");
            builder.AddAttribute(3, "aria-label", "Close");
            // Wraps the parameterless OnClickEvent in a MouseEventArgs callback bound to this
            // component.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClickEvent.InvokeAsync()));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddContent(6, "close");
            builder.CloseElement();
        }
    }
}
