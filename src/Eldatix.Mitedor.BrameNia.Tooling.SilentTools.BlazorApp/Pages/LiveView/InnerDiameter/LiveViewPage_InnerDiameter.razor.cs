/*
 * Routable page that renders LiveView_InnerDiameter as the ChildContent of a ConnectionRequired
 * component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.InnerDiameter;

[Route("/liveview_innerdiameter")]
public class LiveViewPage_InnerDiameter : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConnectionRequired>(0);
        // The live view is passed as a delegate, so ConnectionRequired decides whether and when it
        // renders; sequence numbers stay constant so the renderer can diff frames.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LiveView_InnerDiameter>(2);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
