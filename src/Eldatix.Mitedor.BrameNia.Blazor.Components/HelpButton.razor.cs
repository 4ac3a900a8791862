/*
 * Renders an info icon that links to PageLink and adds a page query when PageNumber is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class HelpButton : ComponentBase
    {
        [Parameter] public string PageLink { get; set; }
        [Parameter] public int PageNumber { get; set; } = -1;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // -1 is the default and means no page. For example, PageLink "/help" with PageNumber 3
            // gives "/help?page=3".
            var link = PageNumber != -1 ? PageLink + "?page=" + PageNumber.ToString() : PageLink;

            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", "material-icons eldatix-info");
            builder.AddAttribute(2, "href", link);
            builder.AddContent(3, "info_outline");
            builder.CloseElement();
        }
    }
}
