using System;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Accumulates all of the input.
    /// </summary>
    public class Accumulator : GenericSingleProcessingUnit<double, double>
    {
        private double _sum = 0;
        /// <summary>
        /// Creates an instance of the accumulator.
        /// </summary>
        /// <param name="input"></param>
        public Accumulator(ISingleDataSource<double> input) : base(input) 
        { }

        /// <inheritdoc />
        protected override double Process()
        {
            return _sum;
        }

        /// <summary>
        /// Adds inputValue ontu <see cref="_sum"/> and calls Invalidate(long? index = null).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            _sum += InputValue;
            base.Input_Invalidated(sender, args);
        }

        /// <summary>
        /// Resets the <see cref="_sum"/> to 0 and invalidates all data sources subscribed.
        /// </summary>
        public void Reset()
        {
            _sum = 0;
            Invalidate(_input.Index);
        }
    }
}
