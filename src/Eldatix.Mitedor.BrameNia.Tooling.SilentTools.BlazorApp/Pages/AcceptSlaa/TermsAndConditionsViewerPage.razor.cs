/*
 * A routed page at /help/termsAndConditionsViewerPage that shows the same terms container inside a
 * scrollable grid tile. It has no accept or quit buttons and no language modal, so it is a
 * read-only view of the terms.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;

[Route("/help/termsAndConditionsViewerPage")]
public class TermsAndConditionsViewerPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", "grs-1 gcs-1 gre-end gce-end scrollable py-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tileContent =>
        {
            tileContent.OpenComponent<TermsAndConditionsContainer>(3);
            tileContent.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
