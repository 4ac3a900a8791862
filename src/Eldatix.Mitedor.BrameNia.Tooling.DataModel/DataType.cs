/*
 * Numeric element types that TypeToDataTypeConverter maps to and from CLR primitive types; Invalid
 * marks unmapped types.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public enum DataType
  {
    Invalid = 0,
    Double = 1,
    Float = 2,
    Byte = 3,
    Int16 = 4,
    Int32 = 5,
    Int64 = 6,
    UInt16 = 7,
    UInt32 = 8,
    UInt64 = 9
  }
}
