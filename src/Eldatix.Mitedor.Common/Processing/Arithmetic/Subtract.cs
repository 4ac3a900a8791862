/*
 * Two-input processing unit whose output is InputA's output minus InputB's output; waitForBoth is
 * passed to the base unchanged.
 */
namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    public class Subtract : GenericDualInputSingleOutput<double, double, double>
    {
        public Subtract(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, bool waitForBoth = false) : base(inputA, inputB, waitForBoth) { }

        protected override double Process()
        {
            return InputA.Output - InputB.Output;
        }

    }
}
