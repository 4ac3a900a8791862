/*
 * Fits y = intercept + slope·x by least squares and reports the Pearson correlation, using sums
 * gathered in a single pass.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public class SimpleLinearRegression
    {
        public SimpleLinearRegression(double intercept, double slope, double correlation)
        {
            Intercept = intercept;
            Slope = slope;
            Correlation = correlation;
        }

        public double Intercept { get; }
        public double Slope { get; }
        public double Correlation { get; }

        public static SimpleLinearRegression Create(IList<double> x, IList<double> y)
        {
            if (x == null)
            {
                throw new ArgumentNullException(nameof(x));
            }

            if (y == null)
            {
                throw new ArgumentNullException(nameof(y));
            }

            if (x.Count != y.Count)
            {
                throw new ArgumentException("x and y must be of equal length.");
            }

            var n = x.Count;
            var sumX = 0d;
            var sumY = 0d;
            var sumXSquared = 0d;
            var sumYSquared = 0d;
            var sumXTimesY = 0d;
            for (var i = 0; i < n; i++)
            {
                sumX += x[i];
                sumY += y[i];
                sumXSquared += System.Math.Pow(x[i], 2);
                sumYSquared += System.Math.Pow(y[i], 2);
                sumXTimesY += x[i] * y[i];
            }

            // A zero sum of squares means every element is zero; empty lists also end here, since
            // all sums stay 0.
            if (sumX == 0 && sumXSquared == 0)
            {
                throw new ArgumentException("x must contain at least one non-zero element.");
            }

            if (sumY == 0 && sumYSquared == 0)
            {
                throw new ArgumentException("y must contain at least one non-zero element.");
            }

            var averageX = sumX / n;
            var averageY = sumY / n;
            // Example: x = {1,2,3} and y = {2,4,6} give ssX = 14 − 12 = 2, ssY = 56 − 48 = 8 and
            // sumXY = 28 − 24 = 4, so slope 2, intercept 0 and correlation 4/√16 = 1.
            var ssX = sumXSquared - (n * averageX * averageX);
            var ssY = sumYSquared - (n * averageY * averageY);
            var sumXY = sumXTimesY - (n * averageX * averageY);

            // If all x values are equal, ssX is 0 and the slope is not finite.
            var slope = sumXY / ssX;
            var intercept = averageY - (slope * averageX);
            var correlation = sumXY / System.Math.Sqrt(ssX * ssY);
            return new SimpleLinearRegression(intercept, slope, correlation);
        }
    }
}
