using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Calibration data has been deprecated. Remains for data integrity and upgrade purposes.
/// </summary>
[ProtoBuf.ProtoContract]
public class CalibrationSet
{
    [ProtoBuf.ProtoMember(1)]
    public string Name { get; set; }

    [ProtoBuf.ProtoMember(2)]
    public DateTime? LastModified { get; set; }

    [ProtoBuf.ProtoMember(3, IsPacked = true)]
    public List<double> Calibration { get; set; }

    /// <summary>
    /// sets latmod to now.
    /// </summary>
    public void UpdateLastModified()
    {
        LastModified = DateTime.UtcNow;
    }

    [ProtoBuf.ProtoMember(4)]
    public int? CalibrationTypeId { get; set; }

    [ProtoBuf.ProtoMember(5)]
    public int? CalibrationSensorTypeId { get; set; }

    [ProtoBuf.ProtoMember(6)]
    public float? AdapterLength { get; set; }
}
