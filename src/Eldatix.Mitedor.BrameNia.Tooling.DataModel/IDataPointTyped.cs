/*
 * Typed data point whose Values hide the non-generic IList with a TType array.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  public interface IDataPoint<TType> : IDataPoint, IEquatable<IDataPoint>, IEquatable<IDataPoint<TType>>
  {
    TType[] Values { get; }
  }
}
