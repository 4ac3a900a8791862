/*
 * Holds one value: the input's value at construction, replaced on invalidation by the current
 * input value, after which Input is set to null; Process only returns this stored copy.
 */
namespace Eldatix.Mitedor.Common.Processing
{
    using System.Runtime.CompilerServices;

    public class Once<T> : GenericSingleProcessingUnit<T, T>
    {
        private T _inputValue;

        public Once(ISingleDataSource<T> input) : base(input)
        {
            _inputValue = InputValue;
        }

        protected override T Process()
        {
            return _inputValue;
        }

        protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            _inputValue = InputValue;
            Input = null;
            base.Input_Invalidated(sender, args);
        }
    }
}
