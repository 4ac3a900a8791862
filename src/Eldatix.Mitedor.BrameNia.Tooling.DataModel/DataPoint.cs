/*
 * Holds one timestamp with its values of a single element type, exposed both as a typed array and
 * as a non-generic IList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public class DataPoint<TType> : IDataPoint<TType>
  {
    public TimeSpan Timestamp { get; }

    public TType[] Values { get; }

    public Type DataType => typeof( TType );

    IList IDataPoint.Values => Values;

    public DataPoint( TimeSpan timestamp, params TType[] values )
    {
      this.Timestamp = timestamp;
      Values         = values;
    }

    public bool Equals( IDataPoint other )
    {
      // A point of another element type casts to null, so it never equals this one.
      return Equals( other as IDataPoint<TType> );
    }

    public bool Equals( IDataPoint<TType> other )
    {
      return other != null &&
             Timestamp == other.Timestamp &&
             Values.SequenceEqual( other.Values );
    }
  }
}
