/*
 * Serves the /liveReference route by rendering a LiveReferenceDashboard as the child content of a
 * ConnectionRequired component, built directly in the render tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

[Route("/liveReference")]
public class LiveReferencePage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 2 must stay fixed literals so Blazor's diffing matches these
        // frames across renders.
        builder.OpenComponent<ConnectionRequired>(0);
        // The dashboard is passed as a RenderFragment bound by the ChildContent parameter name.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<LiveReferenceDashboard>(2);
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
