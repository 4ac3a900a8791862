/*
 * Marks a property, possibly several times, as a recorded value with description, classification
 * and data type GUID, plus settable clock, unit, buffering and sensor options.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [AttributeUsage( AttributeTargets.Property, Inherited = false, AllowMultiple = true )]
  public sealed class RecordingValueAttribute : Attribute
  {
    public RecordingValueAttribute( string description, DataClassification classification, string dataTypeId )
    {
      Description    = description;
      Classification = classification;
      // Guid.Parse throws on a malformed string, so a bad dataTypeId fails when the attribute is
      // instantiated by reflection.
      DataTypeId     = Guid.Parse( dataTypeId );
    }

    public string Description { get; }

    public DataClassification Classification { get; }

    public Guid DataTypeId { get; }

    public ClockType ClockSourceType { get; set; }

    public string UnitOfMeasurement { get; set; }

    public bool IsBufferedSampling { get; set; }

    public Type BufferInterfaceType { get; set; }

    public int SensorIndex { get; set; }
  }
}
