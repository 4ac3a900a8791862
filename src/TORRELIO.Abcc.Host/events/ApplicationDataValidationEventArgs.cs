using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.events
{
    /// <summary>
    /// Event arguments to handle application data state change validation
    /// </summary>
    /// <typeparam name="T">Type of value to validate</typeparam>
    public class ApplicationDataValidationEventArgs<T> : System.EventArgs
    {
        public ApplicationDataValidationEventArgs(T valueToValidate, T currentValue, int index)
        {
            Index = index;
            Current = currentValue;
            ValueToValidate = valueToValidate;
        }

        public int Index { get; }
        public T Current { get; }
        public T ValueToValidate { get; }
        public ErrorCode ErrorCode { get; set; }
    }
}
