/*
 * Turns each ushort/long pair into its long value alone, with ProcessInput registered as the
 * unit's ProcessFunction.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
    internal class ClockPeripheralSplitConverter : SingleProcessingUnit<KeyValuePair<ushort, long>, long>
    {
        public ClockPeripheralSplitConverter(ISingleDataSource<KeyValuePair<ushort, long>> input) : base(input)
        {
            ProcessFunction = ProcessInput;
        }

        private long ProcessInput(KeyValuePair<ushort, long> inputValue)
        {
            // The ushort key is dropped; only the value passes on.
            return inputValue.Value;
        }
    }
}
