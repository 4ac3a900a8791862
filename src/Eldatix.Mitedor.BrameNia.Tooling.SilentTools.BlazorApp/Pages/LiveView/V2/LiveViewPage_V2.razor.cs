/*
 * Routes /liveview_v2 to a page that renders LiveView_V2 only as the ChildContent of
 * ConnectionRequired, so that component controls whether and when the live view appears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.V2
{
    [Route("/liveview_v2")]
    public class LiveViewPage_V2 : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConnectionRequired>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LiveView_V2>(2);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
