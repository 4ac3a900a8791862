using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  /// <summary>
  /// Describes one data series of a data model: what it holds and how its samples are laid out in the cut file.
  /// </summary>
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class DataDescription
  {
    /// <summary>
    /// Identifies the data series; its cut file entry carries this name.
    /// </summary>
    [ProtoMember( 1 )]
    public Guid? DataSeriesId { get; set; }

    [ProtoMember( 2 )]
    public string Description { get; set; }

    [ProtoMember( 3 )]
    public DataClassification? Classification { get; set; }

    [ProtoMember( 4 )]
    public string UnitOfMeasurement { get; set; }

    [ProtoMember( 5 )]
    public Guid? DataTypeId { get; set; }

    /// <summary>
    /// Type of each stored value.
    /// </summary>
    [ProtoMember( 6 )]
    public DataType? UnderlyingDataTypeEnum { get; set; }

    public Type UnderlyingDataType => TypeToDataTypeConverter.GetTypeFromDataType( UnderlyingDataTypeEnum );

    /// <summary>
    /// Number of values in the data series (data points times <see cref="BufferSize"/>).
    /// </summary>
    [ProtoMember( 7 )]
    public int? NumberOfSamples { get; set; }

    /// <summary>
    /// Values per data point for buffered sampling; the last value carries the timestamp of the data point.
    /// </summary>
    [ProtoMember( 8 )]
    public int? BufferSize { get; set; }

    [ProtoMember( 9 )]
    public TimeSpan? SamplePeriod { get; set; }

    [ProtoMember( 10 )]
    public ClockType? ClockSourceType { get; set; }

    /// <summary>
    /// Absolute time that the timestamps of a <see cref="ClockType.DateTime"/> series are relative to.
    /// </summary>
    [ProtoMember( 11 )]
    public DateTime? ReferenceTime { get; set; }

    [ProtoMember( 12 )]
    public int? SensorIndex { get; set; }

    /// <summary>
    /// Device ids of the electronics the data comes from.
    /// </summary>
    [ProtoMember( 13 )]
    public IList<string> ElectronicSourceDeviceIds { get; set; } = new List<string>();

    [ProtoMember( 14 )]
    public Guid? ExternalServiceSourceId { get; set; }

    [ProtoMember( 15 )]
    public string ExternalServiceSubSourceId { get; set; }

    [ProtoMember( 16 )]
    public string DataSourceId { get; set; }

    public static DataDescription CreateNew()
    {
      return new DataDescription { DataSeriesId = Guid.NewGuid() };
    }

    private DataDescription()
    {
    }
  }
}
