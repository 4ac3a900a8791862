/*
 * Holds accelerometer settings serialized with protobuf-net: a target angle, low/high search
 * frequencies for displacement and vibration, and process presets with a selected index.
 * TryGetCurrentProcessPreset resolves that index against the list.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.Common.Blob
{
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class AccelerometerAppSettings
    {
        [ProtoMember(1)]
        public float? TargetAngle { get; set; }

        [ProtoMember(2)]
        public List<AccelerometerProcessPreset>? ProcessPresets { get; set; }

        [ProtoMember(3)]
        public int? ProcessPresetIndex { get; set; }

        [ProtoMember(4)]
        public float? DisplacementSearchFrequencyLow { get; set; }

        [ProtoMember(5)]
        public float? DisplacementSearchFrequencyHigh { get; set; }

        [ProtoMember(6)]
        public float? VibrationSearchFrequencyLow { get; set; }

        [ProtoMember(7)]
        public float? VibrationSearchFrequencyHigh { get; set; }

        public bool TryGetCurrentProcessPreset(out AccelerometerProcessPreset? currentProcessPreset)
        {
            // A null list makes the lifted comparison false, so null and empty lists both return
            // false.
            if (ProcessPresets?.Count > 0)
            {
                // A missing or out-of-range index falls back to the first preset, e.g. index 5 or
                // -1 with three presets yields ProcessPresets[0].
                var index = ProcessPresetIndex ?? 0;
                if (index < 0 || index >= ProcessPresets.Count) { index = 0; }
                currentProcessPreset = ProcessPresets[index];
                return true;
            }
            currentProcessPreset = null;
            return false;
        }
    }
}
