/*
 * Renders a fixed demo page at /playground/GUITestStuff: one container div holding static toolbar
 * markup and seven GraphChannelStrip components with hard-coded values, titles and colours.
 * BuildRenderTree opens the container, adds the markup, calls AddStrip once per strip and then
 * closes the div, so every strip is a child of that container.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.Experimental
{
    [Route("/playground/GUITestStuff")]
    public class GUITestStuff : ComponentBase
    {
        /// <summary>
        /// This is added as one raw markup frame, so Blazor treats the whole toolbar as opaque HTML
        /// instead of diffing its spans one by one.
        /// </summary>
        private const string ToolbarMarkup =
            "<div class=\"toolContainer text-dark\">" +
            "<span class=\"material-icons icon-pushable md-20\">highlight_alt</span>\n" +
            "<span class=\"material-icons icon-pushable md-20\">flip</span>\n" +
            "<span class=\"material-icons icon-pushable md-20\">format_align_left</span>\n" +
            "<span class=\"material-icons icon-pushable md-20\">flag</span>\n" +
            "<span class=\"material-icons icon-pushable md-20 active\">control_camera</span>\n" +
            "<span class=\"material-icons icon-pushable md-20\">search</span></div>\n" +
            "<div class=\"timeContainer\"></div>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "guiContainer h-100");
            builder.AddMarkupContent(2, ToolbarMarkup);

            // The outer sequence numbers 3 to 9 are unique per call, and they are what lets the
            // diff tell the seven regions apart.
            AddStrip(builder, 3, 75.2, "Vibration", "var(--sc-ocean)", false);
            AddStrip(builder, 4, 48.1, "Load", "var(--sc-fukishia)", false);
            AddStrip(builder, 5, 52.7, "Load", "var(--sc-fukishia)", true);
            AddStrip(builder, 6, 46.9, "Load", "var(--sc-fukishia)", true);
            AddStrip(builder, 7, 29.3, "Temperature", "var(--sc-blu_da_bu_di)", false);
            AddStrip(builder, 8, 43.8, "RMS", "var(--sc-eldatixMitedorComplementaryPPTGreen)", false);
            AddStrip(builder, 9, 85.3, "Finish", "var(--sc-eldatixMitedorPrimaryYellow)", false);

            builder.CloseElement();
        }

        /// <summary>
        /// Each strip is wrapped in a region, which gives it its own sequence space, so the inner
        /// numbers 0 to 4 can repeat across calls without clashing.
        /// </summary>
        private static void AddStrip(RenderTreeBuilder builder, int sequence, double value, string title, string color, bool isSubitem)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<GraphChannelStrip>(0);
            builder.AddComponentParameter(1, nameof(GraphChannelStrip.Value), value);
            builder.AddComponentParameter(2, nameof(GraphChannelStrip.Title), title);
            builder.AddComponentParameter(3, nameof(GraphChannelStrip.Color), color);
            // The parameter is left out when the flag is false, so the strip's IsSubitem keeps its
            // default of false.
            if (isSubitem)
            {
                builder.AddComponentParameter(4, nameof(GraphChannelStrip.IsSubitem), true);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
