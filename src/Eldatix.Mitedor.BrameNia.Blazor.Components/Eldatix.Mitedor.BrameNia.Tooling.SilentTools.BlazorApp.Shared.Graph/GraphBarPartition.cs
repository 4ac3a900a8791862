/*
 * Holds one span of a graph bar, with a CSS black fill whose opacity falls as its list index
 * rises.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Graph;
using System;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Graph;

public class GraphBarPartition
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Description { get; set; }
    public string Color { get; set; }
    public double Position { get; set; }
    public double Length { get { return this.End - this.Start; } }
    public int Index { get; set; }

    public GraphBarPartition(int index, string description, double partitionStart, double partitionEnd, int listLength)
    {
        this.Start = partitionStart;
        this.End = partitionEnd;
        this.Description = description;
        this.Index = index;

        // Index -1 gets 0.9 opacity, darker than any listed partition, whose opacity stays below
        // 0.8.
        if (index == -1)
        {
            this.Color = "rgba(0, 0, 0, 0.9)";
        }
        else
        {
            // With listLength 4, index 0 gives 3*0.8/4 = "0.60" and index 3 gives "0.00";
            // invariant culture keeps the CSS decimal point.
            this.Color = $"rgba(0, 0, 0, {((listLength - 1 - index) * 0.8 / listLength).ToString("F2", CultureInfo.InvariantCulture)})";
        }
    }

}
