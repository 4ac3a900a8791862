/*
 * Draws a horizontal progress bar with a one-line caption underneath. Progress is a fraction: it
 * is multiplied by 100 once for the bar's CSS width and once more for the rounded number in the
 * caption, which is followed by Unit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Progress
{
    public class LocalProgressBar : ComponentBase
    {
        /// <summary>
        /// Read as a fraction and never clamped. For example, 0.4567 gives a bar width of "45.67%"
        /// and the caption "46 %", while 1.5 gives a width of 150.00%.
        /// </summary>
        [Parameter]
        public double Progress { get; set; }

        [Parameter]
        public string Description { get; set; }

        /// <summary>
        /// Only changes the suffix in the caption. The bar width always uses a CSS percentage, and
        /// the number shown is always Progress times 100.
        /// </summary>
        [Parameter]
        public string Unit { get; set; } = "%";

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "w-100");
            __builder.AddAttribute(2, "b-igp2qcygzp");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "progressBar-container");
            __builder.AddAttribute(5, "b-igp2qcygzp");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "progressBar");
            // Invariant culture keeps the decimal separator a dot, so the CSS width parses even in
            // cultures that write 45,67.
            __builder.AddAttribute(8, "style", "width: " + (Progress * 100.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "%;");
            __builder.AddAttribute(9, "b-igp2qcygzp");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\n    ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "text-muted text-center small mt-1");
            __builder.AddAttribute(13, "b-igp2qcygzp");
            // A null or empty Description leaves only the number and unit, with no " : "
            // separator.
            __builder.AddContent(14, string.IsNullOrEmpty(Description) ? "" : (Description + " : "));
            __builder.AddMarkupContent(15, "\n        ");
            __builder.AddContent(16, (Progress * 100.0).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " " + Unit);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
