/*
 * Renders a small horizontal bar made of two parts: a coloured area with three partition overlays,
 * and an output container whose inner bar takes the given colour and a width of Value percent,
 * followed by the same overlays. IsSubitem only adds the "sub" class to the area and to the bar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.Experimental
{
    public class GraphBarSmall : ComponentBase
    {
        private const string PartitionOverlays =
            "<div class=\"partitionOverlay overlay-dark\"></div>" +
            "<div class=\"partitionOverlay overlay-medium\"></div>" +
            "<div class=\"partitionOverlay overlay-light\"></div>";

        [Parameter]
        public double Value { get; set; }

        [Parameter]
        public bool IsSubitem { get; set; }

        [Parameter]
        public string Color { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var subClass = IsSubitem ? "sub" : string.Empty;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "graphContainer");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "areaContainer " + subClass);
            builder.AddAttribute(4, "style", "background-color: " + Color + ";");
            builder.AddMarkupContent(5, PartitionOverlays);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "outputContainer");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "barValue " + subClass);
            // Value is formatted with one decimal in the invariant culture so the CSS always uses
            // a dot; for example, 52.7 becomes "width: 52.7%". No clamping is applied, so values
            // outside 0 to 100 pass through unchanged.
            builder.AddAttribute(10, "style", "background-color: " + Color + "; width: " + Value.ToString("F1", CultureInfo.InvariantCulture) + "%;");
            builder.CloseElement();
            builder.AddMarkupContent(11, PartitionOverlays);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
