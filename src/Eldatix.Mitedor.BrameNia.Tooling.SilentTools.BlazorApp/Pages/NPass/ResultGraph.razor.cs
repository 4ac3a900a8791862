/*
 * Draws a horizontal result bar for the current pass: a tolerance band whose width is a fraction
 * of the bar, a target marker inside it, and a result marker when a current pass exists.
 * OnParametersSet asks NPassMath for the band width and result position from the cascaded Setup
 * and CurrentPass, and BuildRenderTree then reads those fields. Every position is a 0–1 fraction
 * turned into a CSS percentage.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using System.Globalization;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass;

public class NPass_ResultGraph : ComponentBase
{
    /// <summary>
    /// Fraction of the bar covered by the tolerance band; it starts at 1 (100% width) and keeps its
    /// last value while CurrentPass is null.
    /// </summary>
    public double WithinToleranceGraph { get; set; } = 1;

    /// <summary>
    /// Fraction of the bar width where the result marker sits; it is only computed and drawn when a
    /// current pass exists.
    /// </summary>
    private double resultArrowPosition;

    [CascadingParameter] public NPassData? NPassData { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "my-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "NPass_ResultGraph__Background");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "NPass_ResultGraph__ToleranceWidthLimiter");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "NPass_ResultGraph__WithinTolerance");
        builder.AddAttribute(8, "style", $"width: {ToPercent(WithinToleranceGraph)}%");
        builder.AddMarkupContent(9, "<div class=\"NPass_ResultGraph__Center\"></div> ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "NPass_ResultGraph__TargetMarker");
        // Subtracting half of --markerSize puts the marker's middle, not its left edge, on the
        // computed target fraction.
        builder.AddAttribute(12, "style", $"left: calc({ToPercent(NPassMath.CalculateMarkerPositionTarget(NPassData.Setup))}% - var(--markerSize) / 2);");
        builder.CloseElement();
        builder.CloseElement();

        if (NPassData.CurrentPass != null)
        {
            // The marker is green only for positions in [0, 1). For example, 0.4 is green, while
            // 1.0 or -0.2 gets the danger color.
            string markerColor = resultArrowPosition < 1 && resultArrowPosition >= 0 ? "lawngreen" : "var(--bs-danger)";
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "NPass_ResultGraph__ToleranceMerker");
            builder.AddAttribute(15, "style", $"left: calc({ToPercent(resultArrowPosition)}% - var(--markerSize) / 2); border-top-color: {markerColor};");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private static string ToPercent(double fraction)
    {
        // For example, 0.125 becomes "12.5". Invariant culture keeps the dot decimal that CSS
        // needs, even where the UI culture uses commas.
        return (fraction * 100).ToString(CultureInfo.InvariantCulture);
    }

    protected override void OnParametersSet()
    {
        var currentPass = NPassData.CurrentPass;
        if (currentPass != null)
        {
            // Recomputing here, before each render caused by a parameter change, keeps both fields
            // in step with the cascaded data that BuildRenderTree draws.
            WithinToleranceGraph = NPassMath.CalculateGraphWithinToleranceAreaWidth(NPassData.Setup, currentPass);
            resultArrowPosition = NPassMath.CalculateMarkerPositionResult(NPassData.Setup, currentPass);
        }

        base.OnParametersSet();
    }
}
