/*
 * Serves the /liveview_outerdiameter route by building, in code, a render tree that nests
 * LiveView_OuterDiameter inside ConnectionRequired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.OuterDiameter
{
    [Route("/liveview_outerdiameter")]
    public class LiveViewPage_OuterDiameter : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers 0 to 2 must stay fixed literals so Blazor's diffing can match
            // frames across renders.
            builder.OpenComponent<ConnectionRequired>(0);
            // The live view is passed as ConnectionRequired's ChildContent fragment.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<LiveView_OuterDiameter>(2);
                childBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
