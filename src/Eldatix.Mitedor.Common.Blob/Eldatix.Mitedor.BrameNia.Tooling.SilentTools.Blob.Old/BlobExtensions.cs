/*
 * Chooses the active process preset from a blob specification, falling back to the first preset
 * when the stored index cannot be used.
 */
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old
{
    public static class BlobExtensions
    {
        /// <summary>
        /// With a null or empty ProcessPresets this returns false and a null preset. A null index
        /// means 0. With 3 presets, an index of 5 logs a warning and returns preset 0.
        /// </summary>
        public static bool TryGetCurrentProcessPreset(this BlobSpecificationCommon blob, out ProcessPreset currentProcessPreset)
        {
            if (blob.ProcessPresets?.Count > 0)
            {
                int processPresetIndex = blob.ProcessPresetIndex ?? 0;

                if (processPresetIndex < 0 || processPresetIndex >= blob.ProcessPresets.Count)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning,
                            $"{nameof(BlobSpecificationCommon.ProcessPresetIndex)}({processPresetIndex}) is out of range of {nameof(BlobSpecificationCommon.ProcessPresets)} (Count: {blob.ProcessPresets.Count}). Using preset index 0 instead.");
                    }

                    processPresetIndex = 0;
                }

                currentProcessPreset = blob.ProcessPresets[processPresetIndex];
                return true;
            }

            currentProcessPreset = null;
            return false;
        }
    }
}
