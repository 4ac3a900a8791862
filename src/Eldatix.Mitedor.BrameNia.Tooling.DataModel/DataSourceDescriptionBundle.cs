/*
 * Pairs a lazily created RecordingSource with its DataDescription; ToString appends the
 * description text and unit only when a description is set.
 */
using System;
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

public class DataSourceDescriptionBundle
{
  public Lazy<RecordingSource> DataSource { get; set; }

  public DataDescription Description { get; set; }

  public override string ToString()
  {
    return Description != null ? $"{base.ToString()} \"{Description.Description}\" ({Description.UnitOfMeasurement})" : base.ToString();
  }
}
