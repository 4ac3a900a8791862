/*
 * Draws an angle gauge as SVG: a ring split along a line that turns with Angle, a white bar on
 * that line, fixed edge ticks, a static scale and the angle as text. Each angle setter wraps its
 * value into [-180, 180] and recomputes the cached state, so the result is the same whatever order
 * Blazor assigns parameters in. BuildRenderTree reads those cached values, and one rotation string
 * drives both clip paths and the bar so they turn together.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
public class GraphLevel : ComponentBase
{
    /// <summary>
    /// These definitions do not depend on any parameter. cut-off-right keeps the left half of the
    /// box. Each mask shows only a ring, a white disc minus a black disc: radii 44–47% for the
    /// scale and 30–40% for the gauge.
    /// </summary>
    private const string StaticClipPathsAndMasks =
        "<clipPath id=\"cut-off-right\"><rect x=\"0%\" y=\"0%\" width=\"50%\" height=\"100%\"></rect></clipPath>" +
        "<mask id=\"cut-off-center-large\"><circle cx=\"50%\" cy=\"50%\" r=\"47%\" fill=\"white\"></circle>" +
        "<circle cx=\"50%\" cy=\"50%\" r=\"44%\" fill=\"black\"></circle></mask>" +
        "<mask id=\"cut-off-center\"><circle cx=\"50%\" cy=\"50%\" r=\"40%\" fill=\"white\"></circle>" +
        "<circle cx=\"50%\" cy=\"50%\" r=\"30%\" fill=\"black\"></circle></mask>";

    /// <summary>
    /// These frame pieces never rotate: a full-size rectangle with no fill and four white ticks, 6%
    /// long, at the middle of each edge.
    /// </summary>
    private const string FrameMarkup =
        "<rect x=\"0\" y=\"0\" width=\"100%\" height=\"100%\" fill=\"none\"></rect>" +
        "<line x1=\"0\" x2=\"6%\" y1=\"50%\" y2=\"50%\" stroke=\"white\" stroke-width=\"2px\"></line>" +
        "<line x1=\"94%\" x2=\"100%\" y1=\"50%\" y2=\"50%\" stroke=\"white\" stroke-width=\"2px\"></line>" +
        "<line y1=\"0\" y2=\"6%\" x1=\"50%\" x2=\"50%\" stroke=\"white\" stroke-width=\"2px\"></line>" +
        "<line y1=\"94%\" y2=\"100%\" x1=\"50%\" x2=\"50%\" stroke=\"white\" stroke-width=\"2px\"></line>";

    /// <summary>
    /// Built once for the type, since the scale never varies.
    /// </summary>
    private static readonly string ScaleMarkup = BuildScaleMarkup();

    [Parameter]
    public double Angle
    {
        get => _Angle;
        set
        {
            // The angle is wrapped first, so the rotation string and the tolerance check both see
            // the normalized value.
            _Angle = NormalizeAngle(value);
            UpdateRotationAngle();
            UpdateIsWithinTolerance();
        }
    }
    private double _Angle;

    private string RotationAngle { get; set; }

    [Parameter]
    public double TargetAngle
    {
        get => _TargetAngle;
        set
        {
            _TargetAngle = NormalizeAngle(value);
            UpdateIsWithinTolerance();
        }
    }
    private double _TargetAngle;

    [Parameter]
    public double TargetAngleTolerance
    {
        get => _TargetAngleTolerance;
        set
        {
            // The tolerance goes through the same wrap, so 370 becomes 10. A value that wraps to a
            // negative number, such as 200 becoming -160, makes the check false for every angle.
            _TargetAngleTolerance = NormalizeAngle(value);
            UpdateIsWithinTolerance();
        }
    }
    private double _TargetAngleTolerance = 1.0;

    [Parameter]
    public string CssClass
    {
        get => _CssClass;
        set => _CssClass = value;
    }
    private string _CssClass;

    private bool IsWithinTolerance { get; set; }
    /// <summary>
    /// C# % keeps the dividend's sign, so the remainder lies in (-360, 360) and one ±360 step lands
    /// it in [-180, 180]. For example 270 becomes -90, -200 becomes 160, and 540 becomes 180.
    /// </summary>
    private double NormalizeAngle(double inputAngle)
    {
        double wrappedAngle = inputAngle % 360.0;

        // Normalize to the range [-180, 180]
        if (wrappedAngle > 180.0)
            wrappedAngle -= 360.0;
        else if (wrappedAngle < -180.0)
            wrappedAngle += 360.0;

        return wrappedAngle;
    }

    private void UpdateIsWithinTolerance()
    {
        // Both angles are already in [-180, 180], so the difference spans [-360, 360]; the fold
        // below takes the shorter way round. For example, Angle 170 and TargetAngle -170 give 340,
        // which folds to -20, so a tolerance of 20 or more passes.
        double deltaAngle = (Angle - TargetAngle) % 360.0;
        // Normalize deltaAngle to ensure we consider the closest angle.
        if (deltaAngle < -180.0)
            deltaAngle += 360.0;
        else if (deltaAngle > 180.0)
            deltaAngle -= 360.0;

        // Check if the normalized difference is within the tolerance.
        IsWithinTolerance = Math.Abs(deltaAngle) <= TargetAngleTolerance;
    }

    private void UpdateRotationAngle()
    {
        // CSS rotate turns positive angles clockwise, so negating makes a positive Angle turn the
        // graphics counterclockwise. Invariant culture keeps a dot as the decimal separator, e.g.
        // Angle 30 gives "-30.00".
        RotationAngle = (-Angle).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string rotationStyle = "transform: rotate(" + RotationAngle + "deg)";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "containerGraphAngle " + CssClass);

        builder.OpenElement(2, "h1");
        builder.AddAttribute(3, "class", "angleText");
        // The heading uses the current culture with one decimal, unlike the invariant rotation
        // string.
        builder.AddContent(4, Angle.ToString("F1") + "°");
        builder.CloseElement();

        builder.OpenElement(5, "svg");
        builder.AddAttribute(6, "id", "graphAngleSvgGraph");

        // cut-off-bottom covers the top half of the box and cut-off-top the bottom half, each
        // rotated by the angle. The two distinct outer sequence numbers keep the calls apart
        // during diffing.
        AddRotatedClipPath(builder, 7, "cut-off-bottom", "0", "0", rotationStyle);
        AddRotatedClipPath(builder, 8, "cut-off-top", "0%", "50%", rotationStyle);
        builder.AddMarkupContent(9, StaticClipPathsAndMasks);

        builder.OpenElement(10, "rect");
        builder.AddAttribute(11, "x", "0");
        builder.AddAttribute(12, "y", "0");
        builder.AddAttribute(13, "width", "100%");
        builder.AddAttribute(14, "height", "100%");
        // This rect is the lower rotated half of the 30–40% ring; it changes colour when the angle
        // is within tolerance.
        builder.AddAttribute(15, "fill", IsWithinTolerance ? "var(--sc-ocean)" : "var(--bs-dark)");
        builder.AddAttribute(16, "mask", "url(#cut-off-center)");
        builder.AddAttribute(17, "clip-path", "url(#cut-off-top)");
        builder.CloseElement();

        builder.AddMarkupContent(18, "<rect x=\"0\" y=\"0\" width=\"100%\" height=\"100%\" fill=\"var(--bs-gray)\" mask=\"url(#cut-off-center)\" clip-path=\"url(#cut-off-bottom)\"></rect>");

        // The bar is far wider than the box, but the ring mask trims it to the gauge.
        builder.OpenElement(19, "rect");
        builder.AddAttribute(20, "class", "transformCenter");
        builder.AddAttribute(21, "y", "calc(50% - 1px)");
        builder.AddAttribute(22, "width", "1000%");
        builder.AddAttribute(23, "height", "2px");
        builder.AddAttribute(24, "stroke", "white");
        builder.AddAttribute(25, "stroke-width", "0px");
        builder.AddAttribute(26, "fill", "white");
        builder.AddAttribute(27, "mask", "url(#cut-off-center)");
        builder.AddAttribute(28, "style", rotationStyle);
        builder.CloseElement();

        builder.AddMarkupContent(29, FrameMarkup);
        builder.AddMarkupContent(30, ScaleMarkup);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the inner sequence numbers their own space starting at 0, whatever number
    /// the caller passes.
    /// </summary>
    private static void AddRotatedClipPath(RenderTreeBuilder builder, int sequence, string id, string x, string y, string rotationStyle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "clipPath");
        builder.AddAttribute(1, "id", id);
        builder.OpenElement(2, "rect");
        builder.AddAttribute(3, "class", "transformCenter");
        builder.AddAttribute(4, "x", x);
        builder.AddAttribute(5, "y", y);
        builder.AddAttribute(6, "width", "100%");
        builder.AddAttribute(7, "height", "50%");
        builder.AddAttribute(8, "style", rotationStyle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits 16 white 2px bars rotated ±10° to ±80° in 10° steps; the 44–47% mask and the
    /// cut-off-right clip limit each bar to short marks on the outer ring.
    /// </summary>
    private static string BuildScaleMarkup()
    {
        var markup = new StringBuilder();
        foreach (int sign in new[] { 1, -1 })
        {
            for (int degrees = 10; degrees <= 80; degrees += 10)
            {
                markup.Append("<rect class=\"transformCenter\" style=\"transform: rotate(")
                    .Append((sign * degrees).ToString(CultureInfo.InvariantCulture))
                    .Append("deg);\" mask=\"url(#cut-off-center-large)\" clip-path=\"url(#cut-off-right)\" y=\"calc(50% - 1px)\" width=\"100%\" height=\"2px\" stroke-width=\"0px\" fill=\"white\"></rect>");
            }
        }
        return markup.ToString();
    }
}
