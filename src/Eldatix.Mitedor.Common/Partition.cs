namespace Eldatix.Mitedor.Common;

/// <summary>
/// One named range (Start to End, as fractions of the scale) of a partitioned bar, e.g. surface finishing or
/// vibration levels; Index orders the partitions.
/// </summary>
public class Partition
{
    public int Index { get; set; }

    public string Id { get; set; }

    public double Start { get; set; }

    public double End { get; set; }
}
