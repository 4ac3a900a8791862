/*
 * Hands a source of ushort/long pair arrays and a size to the generic Split base, whose output
 * type is a single pair.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
    internal class ClockPeripheralSplit : Split<KeyValuePair<ushort, long>[], KeyValuePair<ushort, long>>
    {
        public ClockPeripheralSplit(ISingleDataSource<KeyValuePair<ushort, long>[]> input, int sizeOfInput) : base(input, sizeOfInput)
        {
        }
    }
}
