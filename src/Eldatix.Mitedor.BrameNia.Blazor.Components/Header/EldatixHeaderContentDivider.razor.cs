using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Header
{
    /// <summary>
    /// EldatixHeaderContentDivider is a component that separates header sections.
    /// </summary>
    public class EldatixHeaderContentDivider : ComponentBase
    {
        /// <summary>
        /// Renders the divider element
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"hdiv mx-3\" b-z0xlxxkb8s></div>");
        }
    }
}
