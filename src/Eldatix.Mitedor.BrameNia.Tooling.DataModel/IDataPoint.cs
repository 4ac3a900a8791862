/*
 * Non-generic view of a timestamped data point, exposing its element type and values as an IList.
 */
using System;
using System.Collections;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public interface IDataPoint : IEquatable<IDataPoint>
  {
    TimeSpan Timestamp { get; }

    Type DataType { get; }

    IList Values { get; }
  }
}
