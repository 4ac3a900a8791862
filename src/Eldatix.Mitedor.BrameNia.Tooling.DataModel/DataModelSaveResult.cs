/*
 * Outcome of a data model save: success, no file name set, or a general error.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public enum DataModelSaveResult
  {
    Ok,
    FileNameNotSet,
    Error
  }
}
