using System;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// A caller and user-defined value incrementing processing unit, useful for timestamps etc.
    /// </summary>
    public class Incrementor : DataSource<Double>
    {
        /// <summary>
        /// The value to increment by.
        /// </summary>
        public Double IncrementValue { get; set; } = 1;

        /// <summary>
        /// Creates an instance of <see cref="Incrementor"/> starting at value 0.
        /// </summary>
        public Incrementor() { }

        /// <summary>
        /// Creates an instance of <see cref="Incrementor"/> starting at given value.
        /// </summary>
        /// <param name="startValue"> Value to start counting from.</param>
        public Incrementor(double startValue)
        {
            Output = startValue;
        }

        /// <summary>
        /// Increments and invalidate with the input value <see cref="IncrementValue"/>.
        /// </summary>
        public void Increment()
        {
            Increment(IncrementValue);
        }

        /// <summary>
        /// Increments and invalidates with the input value <paramref name="incrementValue"/>.
        /// </summary>
        /// <param name="incrementValue"> Value to increment with.</param>
        /// <param name="index"> The index to invalidate with.</param>
        public void Increment(double incrementValue, long? index = null)
        {
            Output += incrementValue;
            Invalidate(index);
        }
    }
}
