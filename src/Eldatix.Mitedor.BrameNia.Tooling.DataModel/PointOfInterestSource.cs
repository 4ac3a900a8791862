/*
 * Origins a point of interest can have, numbered explicitly so reordering members does not change
 * their integer values.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public enum PointOfInterestSource
  {
    ProcessStatus = 0,
    DetectedAutomaticallyLive = 1,
    DetectedAutomaticallyAfter = 2,
    ManuallyAddedLive = 3,
    ManuallyAddedAfter = 4,
    ClassificationForMachineLearningTraining = 5,
    ExternalServiceEvents = 6,
  }
}
