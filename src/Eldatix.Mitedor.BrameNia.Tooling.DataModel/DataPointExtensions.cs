/*
 * Turns lists of IDataPoint, each holding a timestamp and a non-generic list of values, into lazy
 * sequences of timestamp-value pairs, converting every value with Convert.ChangeType. AsEnumerable
 * bridges the non-generic IList into LINQ for the other methods. Results are deferred, so
 * conversion errors only appear when the sequence is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public static class DataPointExtensions
  {
    public static IEnumerable<KeyValuePair<TimeSpan, T>> ConvertToKeyValuePair<T>(
      this IList<IDataPoint> dataPoints, Func<TimeSpan, TimeSpan> alignTimeFunction = null, int? bufferSize = null,
      TimeSpan? samplePeriod = null )
    {
      if ( alignTimeFunction == null )
      {
        alignTimeFunction = ts => ts;
      }

      // A bufferSize of null or 1 skips this branch; above 1, samplePeriod must be set or .Value
      // throws.
      if ( bufferSize > 1 )
      {
        var samplePeriodValue = samplePeriod!.Value;
        var bufferSizeValue   = bufferSize!.Value;
        return dataPoints
              .SelectMany( dp =>
                             {
                               // The countdown restarts for each data point, so the values are
                               // spaced backwards from its timestamp: with bufferSize 3, a 10 ms
                               // period, a timestamp of 100 ms and three values, they land at 80,
                               // 90 and 100 ms.
                               var i = bufferSizeValue;
                               return dp.Values.AsEnumerable()
                                        .Select( v =>
                                                   new KeyValuePair<TimeSpan, T>(
                                                     alignTimeFunction( dp.Timestamp - TimeSpan.FromTicks( ( --i ) * samplePeriodValue.Ticks ) ),
                                                     (T)Convert.ChangeType( v, typeof( T ) ) ) );
                             } );
      }

      // Single throws unless each point holds exactly one value.
      return dataPoints
            .Select( dp =>
                       new KeyValuePair<TimeSpan, T>( alignTimeFunction( dp.Timestamp ), (T)Convert.ChangeType( dp.Values.AsEnumerable().Single(), typeof( T ) ) ) );
    }

    public static IEnumerable<KeyValuePair<TimeSpan, double>> ConvertToDouble<TInput>(
      this IEnumerable<KeyValuePair<TimeSpan, TInput>> input )
    {
      return input.Select( v => new KeyValuePair<TimeSpan, double>( v.Key, Convert.ToDouble( v.Value ) ) );
    }

    public static IEnumerable<object> AsEnumerable( this IList list )
    {
      foreach ( var i in list )
      {
        yield return i;
      }
    }

    public static IEnumerable<KeyValuePair<TimeSpan, T>> ConvertToKeyValuePairRaw<T>(
      this IList<IDataPoint> input )
    {
      // Unlike ConvertToKeyValuePair, every value keeps the point's own timestamp, so buffered
      // values share one time.
      return input.SelectMany( i =>
                                i.Values.AsEnumerable()
                                 .Select( v => new KeyValuePair<TimeSpan, T>( i.Timestamp, (T)Convert.ChangeType( v, typeof( T ) ) ) ) );
    }

    public static IEnumerable<KeyValuePair<TimeSpan, T>> ConvertToKeyValuePairRaw<T>(
      this IList<IDataPoint> input, Func<TimeSpan, TimeSpan> timeConvertFunction )
    {
      return input.SelectMany( i =>
                                i.Values.AsEnumerable()
                                 .Select( v =>
                                            new KeyValuePair<TimeSpan, T>( timeConvertFunction( i.Timestamp ), (T)Convert.ChangeType( v, typeof( T ) ) ) ) );
    }
  }
}
