/*
 * Builds SVG path data for a ring segment between two angles, measured clockwise from the top. The
 * path runs along the outer arc from end to start, crosses to the inner arc, returns along it and
 * closes.
 */
using System;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;


/// <summary>
/// Manages data for generating SVG. It is creating the string for 'd' in graphical path.
/// </summary>
public static class SvgStringGenerator
{
    public static string GetArcDString(int size, int strokeWidth, double startAngle, double endAngle)
    {
        // For size 100 and stroke 10, integer halving gives centre (50, 50), outer radius 50 and
        // inner radius 40.
        return DescribeArc(size / 2, size / 2, (size / 2) - strokeWidth, size / 2, startAngle, endAngle);
    }

    public static string GetArcDString_TargetAngle(int size, int strokeWidth, double targetAngle, double width)
    {
        // Target 90 with width 30 spans 75 to 105 degrees.
        return GetArcDString(size, strokeWidth, targetAngle - (width / 2), targetAngle + (width / 2));
    }

    public static string DescribeArc(int x, int y, double innerRadius, double outerRadius, double startAngle, double endAngle)
    {
        double r = innerRadius;
        double t = outerRadius - innerRadius;

        var end = PolarToCartesian(x, y, r, endAngle);
        var start = PolarToCartesian(x, y, r, startAngle);

        var endOut = PolarToCartesian(x, y, r + t, endAngle);
        var startOut = PolarToCartesian(x, y, r + t, startAngle);

        // Spans over 180 degrees need the large-arc flag so the longer arc is drawn.
        var largeArcFlag = endAngle - startAngle <= 180 ? "0" : "1";

        // Invariant formatting keeps a dot as decimal separator, which path syntax needs.
        var d = $"M " +
            $"{endOut.X.ToString(CultureInfo.InvariantCulture)} {endOut.Y.ToString(CultureInfo.InvariantCulture)}" +
            $" A {(r + t).ToString(CultureInfo.InvariantCulture)} {(r + t).ToString(CultureInfo.InvariantCulture)}" +
            $" {0} {largeArcFlag} {0} {startOut.X.ToString(CultureInfo.InvariantCulture)} {startOut.Y.ToString(CultureInfo.InvariantCulture)}" +
            $" L" +
            $" {start.X.ToString(CultureInfo.InvariantCulture)} {start.Y.ToString(CultureInfo.InvariantCulture)}" +
            $" A {r.ToString(CultureInfo.InvariantCulture)} {r.ToString(CultureInfo.InvariantCulture)}" +
            $" {0} {largeArcFlag} {1} {end.X.ToString(CultureInfo.InvariantCulture)} {end.Y.ToString(CultureInfo.InvariantCulture)}" +
            $" L {endOut.X.ToString(CultureInfo.InvariantCulture)} {endOut.Y.ToString(CultureInfo.InvariantCulture)} Z";

        return d;
    }

    static (double X, double Y) PolarToCartesian(double centerX, double centerY, double radius, double angleInDegrees)
    {
        // Subtracting 90 puts 0 degrees at the top: 0 maps to (cx, cy - r) and 90 to (cx + r, cy),
        // as SVG's y axis points down.
        double angleInRadians = (angleInDegrees - 90) * Math.PI / 180.0;

        return (centerX + (radius * Math.Cos(angleInRadians)),
          centerY + (radius * Math.Sin(angleInRadians)));
    }

}
