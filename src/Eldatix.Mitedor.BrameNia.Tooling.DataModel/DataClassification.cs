/*
 * Five categories that a RecordingValueAttribute assigns to a recorded value through its
 * Classification property.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public enum DataClassification
  {
    Raw,

    Normalized,

    Processed,

    Clock,

    Statistics
  }
}
