/*
 * A named array of calibration values, stored as one preset in a sensor's calibration list.
 */
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

[ProtoContract]
public class CalibrationSetting
{
    [ProtoMember(1)] public double[] CalibrationValues { get; set; }
    [ProtoMember(2)] public string Name { get; set; }
}
