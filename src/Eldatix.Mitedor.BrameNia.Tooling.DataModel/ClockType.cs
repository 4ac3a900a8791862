/*
 * Lists the two clock kinds, Timespan and DateTime, that RecordingValueAttribute.ClockSourceType
 * can take.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public enum ClockType
  {
    Timespan,
    DateTime
  }
}
