/*
 * Converts between CLR numeric types and the DataType enum in both directions, treating an array
 * type as its element type. Round trips hold for the nine supported primitives; everything else
 * maps to Invalid or null.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public static class TypeToDataTypeConverter
  {
    public static DataType GetDataType( Type type )
    {
      var actualType = type;

      // Only one array level is removed: double[] maps to Double, but double[][] has element type
      // double[] and maps to Invalid.
      if ( type.IsArray )
      {
        actualType = type.GetElementType();
      }

      if ( actualType == typeof( double ) )
      {
        return DataType.Double;
      }

      if ( actualType == typeof( float ) )
      {
        return DataType.Float;
      }

      if ( actualType == typeof( byte ) )
      {
        return DataType.Byte;
      }

      if ( actualType == typeof( short ) )
      {
        return DataType.Int16;
      }

      if ( actualType == typeof( int ) )
      {
        return DataType.Int32;
      }
      
      if ( actualType == typeof( long ) )
      {
        return DataType.Int64;
      }

      if ( actualType == typeof( ushort ) )
      {
        return DataType.UInt16;
      }

      if ( actualType == typeof( uint ) )
      {
        return DataType.UInt32;
      }

      if ( actualType == typeof( ulong ) )
      {
        return DataType.UInt64;
      }

      // Any other type, including decimal, bool, string or char, yields Invalid instead of
      // throwing.
      return DataType.Invalid;
    }

    public static Type GetTypeFromDataType( DataType? dataType, bool isArray = false )
    {
      Type result = null;

      // Null and Invalid both leave the result null, since the switch has no case for Invalid or
      // unknown values.
      if(dataType != null)
      {
        switch ( dataType.Value )
        {
          case DataType.Double:
            result = typeof(double);
            break;
          case DataType.Float:
            result = typeof(float);
            break;
          case DataType.Byte:
            result = typeof(byte);
            break;
          case DataType.Int16:
            result = typeof(short);
            break;
          case DataType.Int32:
            result = typeof(int);
            break;
          case DataType.Int64:
            result = typeof(long);
            break;
          case DataType.UInt16:
            result = typeof(ushort);
            break;
          case DataType.UInt32:
            result = typeof(uint);
            break;
          case DataType.UInt64:
            result = typeof(ulong);
            break;
        }
      }

      // Skipped when nothing matched, so null is returned; for example Int32 with isArray true
      // gives int[].
      if ( isArray && result != null )
      {
        result = result.MakeArrayType();
      }
      
      return result;
    }
  }
}
