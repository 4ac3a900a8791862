/*
 * Renders four LiveViewGraph components for load, deflection, finish and vibration, each with a
 * title, a graph id and a placement class string passed through AddGraph.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.V2
{
    public class LiveView_V2 : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            AddGraph(builder, 0, "Load", "load", "grs-1 gre-4 gcs-1 gce-end");
            AddGraph(builder, 1, "Deflection", "deflection", "grs-4 gre-7 gcs-1 gce-end");
            AddGraph(builder, 2, "Finish", "surfaceFinish", "grs-7 gre-10 gcs-1 gce-end");
            AddGraph(builder, 3, "Vibration", "vibration", "grs-10 gre-end gcs-1 gce-end");
        }

        /// <summary>
        /// Each call opens a region keyed by an outer sequence from 0 to 3, so the inner numbers
        /// can repeat. Parameters are named by string, so each name must match a parameter that
        /// LiveViewGraph declares.
        /// </summary>
        private static void AddGraph(RenderTreeBuilder builder, int sequence, string title, string graphId, string placement)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<LiveViewGraph>(0);
            builder.AddComponentParameter(1, "Title", title);
            builder.AddComponentParameter(2, "graphId", graphId);
            builder.AddComponentParameter(3, "Placement", placement);
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
