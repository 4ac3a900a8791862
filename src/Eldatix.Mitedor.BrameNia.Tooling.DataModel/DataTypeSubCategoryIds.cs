/*
 * Minimum, maximum and average subcategory GUIDs as const strings, usable as attribute arguments
 * such as RecordingValueAttribute's dataTypeId.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

public class DataTypeSubCategoryIds
{
  public const string MinimumGuid = "b279d87a-0255-4f37-ad6f-57ef772b8450";
  public const string MaximumGuid = "b37c7354-b7ee-4575-bd52-169451fee258";
  public const string AverageGuid = "0b729c53-6dc4-4a55-b6f9-b619c5a34ec8";
}
