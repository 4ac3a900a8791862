/*
 * Renders a back link: a span wrapping an anchor whose icon and ButtonText take the browser one
 * step back in its history when clicked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class BackButton : ComponentBase
    {
        [Parameter] public string ButtonText { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "min-content pt-1");

            builder.OpenElement(2, "a");
            // A plain string handler runs in the browser itself, so going back needs no round trip
            // to .NET.
            builder.AddAttribute(3, "onclick", "window.history.back()");
            builder.AddMarkupContent(4, "<span class=\"btn border-0 text-light material-icons\">keyboard_backspace</span> ");
            builder.AddContent(5, ButtonText);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
