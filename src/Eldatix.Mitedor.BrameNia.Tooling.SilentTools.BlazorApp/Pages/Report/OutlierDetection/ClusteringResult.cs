using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public class ClusteringResult
{
    // Maps record IDs to their cluster assignments
    public Dictionary<Guid, int> ClusterAssignments { get; } = new Dictionary<Guid, int>();

    // List of IDs that are detected as outliers
    public List<Guid> OutlierIds { get; } = new List<Guid>();

    // Number of clusters actually used
    public int ClusterCountUsed { get; set; }
}
