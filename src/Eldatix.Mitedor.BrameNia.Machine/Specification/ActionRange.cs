/*
 * Inclusive integer bounds check with an optional extra pass for zero.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    public class ActionRange
    {
        public ActionRange(int minValue, int maxValue, bool isZeroValid = false)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            IsZeroValid = isZeroValid;
        }

        public int MinValue { get; }
        public int MaxValue { get; }
        public bool IsZeroValid { get; }

        public bool IsInRange(int value)
        {
            // Example: range 5..10 with IsZeroValid accepts 0, 5 and 10 but rejects 3 and 11.
            return ((value >= MinValue && value <= MaxValue) || (IsZeroValid && value == 0));
        }
    }
}
