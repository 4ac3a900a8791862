/*
 * Marks each row as an outlier when its cluster label differs from the most frequent label, so
 * rows of the largest cluster come back false and all others come back true.
 */
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public static class OutlierDetector
{
    public static bool[] DetectOutliers(double[,] data, int[] clusterLabels, double threshold = 2.0)
    {
        var rowsCount = data.GetLength(0);
        var featuresCount = data.GetLength(1);

        // Count cluster sizes
        var clusterCounts = new Dictionary<int, int>();
        // clusterLabels needs at least as many entries as data has rows, and any extra labels are
        // ignored. With no rows, the count dictionary stays empty and picking the largest cluster
        // throws InvalidOperationException from First.
        for (int sample = 0; sample < rowsCount; sample++)
        {
            int cluster = clusterLabels[sample];
            if (!clusterCounts.ContainsKey(cluster))
                clusterCounts[cluster] = 0;
            clusterCounts[cluster]++;
        }

        // Identify the largest cluster (main group)
        int mainCluster = clusterCounts.OrderByDescending(kv => kv.Value).First().Key;

        // Create an output array, mark records in non-main clusters as outliers
        var outliers = new bool[rowsCount];
        for (int sample = 0; sample < rowsCount; sample++)
        {
            outliers[sample] = clusterLabels[sample] != mainCluster;
        }

        return outliers;
    }
}
