/*
 * Tracks the smallest input value seen since construction or the last Reset. It updates that value
 * on each input invalidation, before the base handler runs, so Process returns the new minimum.
 */
namespace Eldatix.Mitedor.Common.Processing
{
    using System;

    public class MovingMinimum : GenericSingleProcessingUnit<double, double>, IResettable
    {
        private double _minimum = double.MaxValue;

        public MovingMinimum(ISingleDataSource<double> input) : base(input)
        {}

        protected override double Process()
        {
            return _minimum;
        }

        protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            _minimum = Math.Min(_minimum, InputValue);
            base.Input_Invalidated(sender, args);
        }

        public void Reset()
        {
            _minimum = double.MaxValue;
        }
    }
}
