using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components;

/// <summary>
/// Provides utility methods to generate distinct hex colors.
/// </summary>
public static class ColorGenerator
{
    // Constants used in the color generation algorithm
    private const double GoldenRatioConjugate = 0.618033988749895;

    /// <summary>
    /// Generates a list of distinct hex color strings.
    /// </summary>
    /// <param name="count">The number of distinct colors to generate.</param>
    /// <param name="saturation">Color saturation (0.0 to 1.0). Default is 0.7.</param>
    /// <param name="lightness">Color lightness (0.0 to 1.0). Default is 0.5.</param>
    /// <param name="startHue">The starting hue value (0.0 to 1.0). Default is 0.0.</param>
    /// <returns>An array of hex color strings.</returns>
    public static string[] GenerateDistinctColors(
        int count,
        double saturation = 0.7,
        double lightness = 0.5,
        double startHue = 0.0)
    {
        if (count <= 0)
            throw new ArgumentException("Count must be greater than zero.", nameof(count));
        if (saturation < 0.0 || saturation > 1.0)
            throw new ArgumentOutOfRangeException(nameof(saturation), "Saturation must be between 0.0 and 1.0.");
        if (lightness < 0.0 || lightness > 1.0)
            throw new ArgumentOutOfRangeException(nameof(lightness), "Lightness must be between 0.0 and 1.0.");

        var colors = new string[count];
        double hue = startHue;

        for (int i = 0; i < count; i++)
        {
            colors[i] = HslToHex(hue, saturation, lightness);
            // Move hue by golden ratio conjugate to get a visually distinct next color
            hue += GoldenRatioConjugate;
            hue %= 1.0;
        }

        return colors;
    }

    /// <summary>
    /// Generates a dictionary mapping each key to a distinct hex color string.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys.</typeparam>
    /// <param name="keys">The collection of keys to generate colors for.</param>
    /// <param name="saturation">Color saturation (0.0 to 1.0). Default is 0.7.</param>
    /// <param name="lightness">Color lightness (0.0 to 1.0). Default is 0.5.</param>
    /// <returns>A dictionary containing each key with an associated distinct hex color.</returns>
    public static Dictionary<TKey, string> GenerateColorDictionary<TKey>(
        IEnumerable<TKey> keys,
        double saturation = 0.7,
        double lightness = 0.5)
    {
        var keyList = new List<TKey>(keys);
        var colors = GenerateDistinctColors(keyList.Count, saturation, lightness);
        var dictionary = new Dictionary<TKey, string>();
        for (int i = 0; i < keyList.Count; i++)
        {
            dictionary[keyList[i]] = colors[i];
        }
        return dictionary;
    }

    /// <summary>
    /// Returns a predefined set of visually distinct hex colors. If more colors are needed than predefined, falls back to algorithmic generation.
    /// </summary>
    /// <param name="count">The number of colors required.</param>
    /// <returns>An array of hex color strings.</returns>
    public static string[] GetPredefinedDistinctColors(int count)
    {
        if (count <= 0)
            throw new ArgumentException("Count must be greater than zero.", nameof(count));

        var predefined = new[]
        {
            "#e6194b", // Red
            "#3cb44b", // Green
            "#ffe119", // Yellow
            "#4363d8", // Blue
            "#f58231", // Orange
            "#911eb4", // Purple
            "#46f0f0", // Cyan
            "#f032e6", // Magenta
            "#bcf60c", // Lime
            "#fabebe", // Pink
            "#008080", // Teal
            "#e6beff", // Lavender
            "#9a6324", // Brown
            "#fffac8", // Beige
            "#800000", // Maroon
            "#aaffc3", // Mint
            "#808000", // Olive
            "#ffd8b1", // Apricot
            "#000075", // Navy
            "#808080"  // Grey
        };

        if (count <= predefined.Length)
            return predefined.Take(count).ToArray();

        // If more colors needed, fall back to generation.
        return GenerateDistinctColors(count);
    }

    /// <summary>
    /// Converts an HSL color value to a hex string.
    /// </summary>
    private static string HslToHex(double h, double s, double l)
    {
        double r, g, b;
        if (s == 0)
        {
            r = g = b = l; // achromatic
        }
        else
        {
            double q = l < 0.5
                ? l * (1 + s)
                : l + s - l * s;
            double p = 2 * l - q;
            r = HueToRgb(p, q, h + 0.3333333333333333);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 0.3333333333333333);
        }
        int R = (int)Math.Round(r * 255);
        int G = (int)Math.Round(g * 255);
        int B = (int)Math.Round(b * 255);

        return $"#{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// Helper function to convert hue to an RGB component.
    /// </summary>
    private static double HueToRgb(double p, double q, double t)
    {
        if (t < 0)
            t += 1;
        if (t > 1)
            t -= 1;
        if (t < 1.0 / 6.0)
            return p + (q - p) * 6 * t;
        if (t < 1.0 / 2.0)
            return q;
        if (t < 2.0 / 3.0)
            return p + (q - p) * (2.0 / 3.0 - t) * 6;
        return p;
    }

    /// <summary>
    /// Generates a set of colors with varying lightness levels.
    /// </summary>
    /// <param name="count">Number of colors.</param>
    /// <param name="saturation">Color saturation (0.0 to 1.0). Default is 0.7.</param>
    /// <returns>An array of hex color strings ranging from dark to light.</returns>
    public static string[] GenerateDistinctColorsWithVaryingLightness(int count, double saturation = 0.7)
    {
        if (count <= 0)
            throw new ArgumentException("Count must be greater than zero.", nameof(count));

        var colors = new string[count];
        double hue = 0.0;
        // Generate lightness in steps of 0.2; cycle through three lightness levels.
        for (int i = 0; i < count; i++)
        {
            double lightness = 0.3 + (i % 3) * 0.2;
            colors[i] = HslToHex(hue, saturation, lightness);
            hue += GoldenRatioConjugate;
            hue %= 1.0;
        }
        return colors;
    }
}
