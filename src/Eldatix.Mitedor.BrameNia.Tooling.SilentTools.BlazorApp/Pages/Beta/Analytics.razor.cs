/*
 * Builds the beta analytics page at "/beta/analytics" directly in a render tree. The page nests
 * three vibration and surface widgets inside ConnectionRequired, which is itself the child content
 * of ContentEnabled. ContentEnabled receives a predicate over DevelopmentSettings, so the page's
 * content is tied to the beta-page setting. Each widget gets only a Placement string of grid
 * classes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.Vibration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta
{
    [Microsoft.AspNetCore.Components.Route("/beta/analytics")]
    public class Analytics : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ContentEnabled>(0);
            // A null IsBetaPageEnabled counts as false, because GetValueOrDefault returns the
            // default for an empty nullable bool.
            builder.AddComponentParameter(1, "IsContentEnabledFunc",
                new System.Func<DevelopmentSettings, bool>(settings => settings.IsBetaPageEnabled.GetValueOrDefault()));
            // Sequence numbers are fixed per call site and rise through the method, which is what
            // Blazor's diffing needs; gaps such as 8 and 11 are allowed.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(enabledContent =>
            {
                enabledContent.OpenComponent<ConnectionRequired>(3);
                enabledContent.AddComponentParameter(4, "CssClass", "place-settings-Connect");
                enabledContent.AddAttribute(5, "ChildContent", (RenderFragment)(connectedContent =>
                {
                    connectedContent.OpenComponent<VibrationLive>(6);
                    // The three Placement strings are the only thing that sets the widgets apart
                    // in layout. FrequencyPage uses the same first two widgets with different
                    // class values.
                    connectedContent.AddComponentParameter(7, "Placement", "grs-1 gcs-1 gre-5 gce-9");
                    connectedContent.CloseComponent();

                    connectedContent.OpenComponent<VibrationHistory>(9);
                    connectedContent.AddComponentParameter(10, "Placement", "grs-5 gcs-1 gre-end gce-9");
                    connectedContent.CloseComponent();

                    connectedContent.OpenComponent<SurfaceQuality>(12);
                    connectedContent.AddComponentParameter(13, "Placement", "grs-1 gcs-9 gre-end gce-end");
                    connectedContent.CloseComponent();
                }));
                enabledContent.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
