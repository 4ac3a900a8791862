using System;

namespace Eldatix.Mitedor.Common.Processing.Logic
{
    /// <summary>
    /// Sets up and connects a inputs for NOT (!).
    /// </summary>
    public class Not: GenericSingleProcessingUnit<Boolean, Boolean>
    {
        /// <summary>
        /// Sets up the pipeline for NOT.
        /// </summary>
        /// <param name="input"></param>
        public Not(ISingleDataSource<bool> input) : base(input) 
        {
        }

        /// <inheritdoc />
        protected override bool Process()
        {
            return !InputValue;
        }
    }
}
