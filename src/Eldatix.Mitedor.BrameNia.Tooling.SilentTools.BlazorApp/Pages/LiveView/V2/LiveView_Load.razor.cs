/*
 * Renders only a static third-level heading reading LiveView_Load, added as a single raw markup
 * frame.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.V2
{
    public class LiveView_Load : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>LiveView_Load</h3>");
        }
    }
}
