/*
 * Fits a least-squares line y = a + b·x to two non-empty arrays of equal length. It exposes the
 * intercept, slope and correlation coefficient as three lazily evaluated double outputs. The
 * constructor checks the arrays' current lengths and registers both sources as inputs. It then
 * builds an internal two-input unit that runs Process on them, and each output delegate reads one
 * slot of that unit's three-element result.
 */
using System;

namespace Eldatix.Mitedor.Common.Processing
{
    public class LinearRegression : MultiProcessingUnit
    {
        private DualInputSingleOutput<double[], double[], double[]> _linearRegressionInternal;

        public LinearRegression(ISingleDataSource<double[]> xVals, ISingleDataSource<double[]> yVals)
            : base(false)
        {
            if (xVals.Output.Length != yVals.Output.Length)
            {
                throw new ArgumentException(
                    $"Length of x[{xVals.Output.Length}] must be equal to length of y[{yVals.Output.Length}].");
            }

            if (xVals.Output.Length == 0 || yVals.Output.Length == 0)
            {
                throw new ArgumentException("Length of x and y must be greater than zero.");
            }

            AddInput(xVals);
            AddInput(yVals);

            // Init runs inside the base constructor, before this field is assigned, so the outputs
            // registered there must stay lazy and reach this field only when evaluated.
            _linearRegressionInternal = new DualInputSingleOutput<double[], double[], double[]>(xVals, yVals, Process, true);
        }

        protected override void Init(params object[] initParameters)
        {
            InputTypes = new[] { typeof(double[]), typeof(double[]) };
            OutputTypes = new[] { typeof(double), typeof(double), typeof(double) };

            AddOutput(new LazyDataSource<double>(GetYInterception));
            AddOutput(new LazyDataSource<double>(GetSlope));
            AddOutput(new LazyDataSource<double>(GetCorrelation));
        }

        /// <summary>
        /// Worked example: x = {1,2,3} and y = {2,4,6} give z = 12 and n = 6, so the intercept is
        /// 0, the slope is 2 and the correlation is 12/√(6·24) = 1. If every x is equal, n is 0 and
        /// the double divisions yield infinity or NaN instead of throwing.
        /// </summary>
        protected double[] Process(double[] xVals, double[] yVals)
        {
            var retVal = new double[3];

            var ySum = 0d;
            var xSum = 0d;
            var xSqrSum = 0d;
            var xySum = 0d;
            var ySqrSum = 0d;

            var length = xVals.Length;

            for (var i = 0; i < length; i++)
            {
                ySum += yVals[i];
                xSum += xVals[i];
                xSqrSum += System.Math.Pow(xVals[i], 2);
                xySum += xVals[i] * yVals[i];
                ySqrSum += System.Math.Pow(yVals[i], 2);
            }

            var z = length * xySum - xSum * ySum;
            var n = length * xSqrSum - System.Math.Pow(xSum, 2);

            retVal[0] = (ySum * xSqrSum - xSum * xySum) / n;       //Skärning mot y
            retVal[1] = z / n;                                              //Lutning
            retVal[2] = z / System.Math.Sqrt((length * xSqrSum - xSum * xSum) * (length * ySqrSum - ySum * ySum)); //Korrelation
            return retVal;
        }

        private double GetYInterception()
        {
            return _linearRegressionInternal.Output[0];
        }

        private double GetSlope()
        {
            return _linearRegressionInternal.Output[1];
        }

        private double GetCorrelation()
        {
            return _linearRegressionInternal.Output[2];
        }
    }
}
