namespace Eldatix.Mitedor.Common.Processing
{
    using System;

    /// <summary>
    /// Tracks the largest input value seen since construction or the last Reset. It updates that
    /// value on each input invalidation, before the base handler runs, so Process returns the new
    /// maximum.
    /// </summary>
    public class MovingMaximum : GenericSingleProcessingUnit<double, double>, IResettable
    {
        private double _maximum = double.MinValue;

        public MovingMaximum(ISingleDataSource<double> input) : base(input)
        {}

        protected override double Process()
        {
            return _maximum;
        }

        protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            _maximum = Math.Max(_maximum, InputValue);
            base.Input_Invalidated(sender, args);
        }

        public void Reset()
        {
            _maximum = double.MinValue;
        }
    }
}
