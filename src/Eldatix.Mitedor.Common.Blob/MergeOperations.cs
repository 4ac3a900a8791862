using System;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// How <see cref="BlobExtensions.MergeTo"/> merges one object's values into another.
/// </summary>
[Flags]
public enum MergeOperations
{
    /// <summary>Replaces every set member of the target, lists included.</summary>
    OverwriteAll = 1,
    /// <summary>Overwrites the items of a target list that already holds items.</summary>
    OverwriteItems = 2,
    /// <summary>Appends the items to a target list that already holds items.</summary>
    AppendItems = 4
}
