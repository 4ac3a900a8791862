/*
 * Renders a fixed loading indicator of three pulsing spinner dots in one static markup block. Each
 * dot carries visually hidden "Loading..." text for screen readers, and the output has no
 * parameters or state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class Loading_Large : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<div class=\"mx-3\">" +
                "<div class=\"spinner-grow text-secondary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>\n" +
                "<div class=\"spinner-grow mx-3 text-secondary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>\n" +
                "<div class=\"spinner-grow text-secondary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>" +
                "</div>");
        }
    }
}
