/*
 * Extension methods turn a ProcessPreset's thresholds into ordered, adjacent value bands: three
 * surface-roughness bands and two vibration bands. Each band's End is the next band's Start, so
 * the bands chain upward from the preset's display minimum, and Index gives each band's position
 * in that chain. A new list is built on every call.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    public static class PartitionCreator
    {
        public static List<Partition> GetSurfacePartitions(this ProcessPreset preset)
        {
            // Example: with display minimum 0, finishing 1.6, medium 3.2 and roughing 6.3, the
            // bands are 0–1.6, 1.6–3.2 and 3.2–6.3; the preset values are used as given, with no
            // check that they ascend.
            return
            [
                new Partition { Index=0, Id = "Surface_Finishing",
                    Start = preset.SurfaceRoughnessDisplayMinimum,
                    End = preset.SurfaceRoughnessFinishing },
                new Partition { Index=1, Id = "Surface_Medium",
                    Start = preset.SurfaceRoughnessFinishing,
                    End = preset.SurfaceRoughnessMedium },
                new Partition { Index=2, Id = "Surface_Roughing",
                    Start = preset.SurfaceRoughnessMedium,
                    End = preset.SurfaceRoughnessRoughing }
            ];
        }

        public static List<Partition> GetVibrationPartitions(this ProcessPreset preset)
        {
            // The first band runs from the display minimum to the acceptable level, and the second
            // continues from there to the not-acceptable level.
            return
            [
                new Partition { Index=0, Id = "Surface_Acceptable",
                    Start = preset.VibrationLevelDisplayMinimum,
                    End = preset.VibrationLevelAcceptable },
                new Partition { Index=1, Id = "Surface_NotAcceptable",
                    Start = preset.VibrationLevelAcceptable,
                    End = preset.VibrationLevelNotAcceptable }
            ];
        }
    }
}
