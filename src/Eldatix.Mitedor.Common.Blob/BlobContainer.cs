using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Datastructure for the blob. Is serialized and stored in the blob accordingly.
/// </summary>
[ProtoBuf.ProtoContract]
public class BlobContainer
{
    /// <summary>
    /// Version for the format of this Blob. Log or siimilar writen in later versions will not work against earlier versions. 
    /// </summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// Verson of the blob, should match the CurrentVersion if designated memebers are correctly updated.
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public int? Version { get; set; } = BlobContainer.CurrentVersion;

    /// <summary>
    /// Date the blob was last updated.
    /// </summary>
    [ProtoBuf.ProtoMember(2)]
    public DateTime? LastModified { get; set; }

    [ProtoBuf.ProtoMember(3, IsPacked = true)]
    public List<double> OldCalibrationValues { get; set; }

    /// <summary>
    /// Sensor settings, a.k.a calibration data. Contains all needed information about the sensor as used by the MicroPeripheralInterface code.
    /// </summary>
    [ProtoBuf.ProtoMember(4, IsPacked = true)]
    public byte[] Sensor { get; set; }

    /// <summary>
    /// Application settings. 
    /// </summary>
    [ProtoBuf.ProtoMember(5, IsPacked = true)]
    public byte[] Application { get; set; }
    /// <summary>
    /// Application settings. 
    /// </summary>
    [ProtoBuf.ProtoMember(6, IsPacked = true)]
    public byte[] ApplicationCommon { get; set; }

    //
    // Obsolete fields
    //

    /// <summary>
    /// List of calibration values. Obsolete, remains for backwards compatability.
    /// </summary>
    [ProtoBuf.ProtoMember(7)]
    public List<CalibrationSet> Calibration { get; set; }

    /// <summary>
    /// Updates the "LastModified" member to the specified date or current DateTime if no parameter is supplied.
    /// </summary>
    /// <param name="updatedTime">Timestamp to use for the last modified.</param>
    public void UpdateLastModified(DateTime? updatedTime = null)
    {
        LastModified = updatedTime ?? DateTime.UtcNow;
    }

    [ProtoBuf.ProtoMember(8)]
    public int? SensorPlacement { get; set; }
}
