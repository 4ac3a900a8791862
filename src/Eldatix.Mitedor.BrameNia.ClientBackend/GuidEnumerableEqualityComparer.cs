/*
 * Compares (timestamp, Guid list) pairs only by their Guid sequences and ignores the DateTime.
 * Equals needs the same Guids in the same order. GetHashCode sums the Guid hashes, which ignores
 * order, so equal sequences still get equal hashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <inheritdoc />
    public class GuidEnumerableEqualityComparer : EqualityComparer<(DateTime, IEnumerable<Guid>)>
    {
        /// <inheritdoc />
        public override bool Equals((DateTime, IEnumerable<Guid>) x, (DateTime, IEnumerable<Guid>) y)
        {
            // Builds the joined strings only when trace logging is on, which avoids formatting
            // both lists on every call.
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Comparing ({0}) and ({1})", x.Item2.ItemsToString(","), y.Item2.ItemsToString(","));
            }

            return x.Item2.SequenceEqual(y.Item2);
        }

        /// <inheritdoc />
        public override int GetHashCode([DisallowNull] (DateTime, IEnumerable<Guid>) guids)
        {
            // An empty list hashes to 0, the same as any other pair with no Guids.
            var hashCode = 0;
            foreach (var guid in guids.Item2)
            {
                hashCode += guid.GetHashCode();
            }

            return hashCode;
        }
    }
}
