/*
 * Standardizes each column of a matrix to zero mean and unit spread. Fit stores per-column means
 * and population standard deviations. Transform throws until Fit has run, then applies those
 * stored values to any matrix with at most that many columns, so a second data set can be scaled
 * with the first one's statistics.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public class StandardScaler
{
    private double[] _means;
    private double[] _stds;
    private bool _isFitted;

    public double[,] FitTransform(double[,] data)
    {
        Fit(data);
        return Transform(data);
    }

    public void Fit(double[,] data)
    {
        var rows = data.GetLength(0);
        var cols = data.GetLength(1);

        _means = new double[cols];
        _stds = new double[cols];

        // Calculate means
        for (int col = 0; col < cols; col++)
        {
            double sum = 0;
            for (int row = 0; row < rows; row++)
            {
                sum += data[row, col];
            }
            _means[col] = sum / rows;
        }

        // Calculate standard deviations
        for (int col = 0; col < cols; col++)
        {
            double sumSquaredDiff = 0;
            for (int row = 0; row < rows; row++)
            {
                double diff = data[row, col] - _means[col];
                sumSquaredDiff += diff * diff;
            }
            // Dividing by rows, not rows minus one, gives the population deviation: column [1, 3]
            // has mean 2 and deviation 1, and transforms to [-1, 1]. A constant column gets the
            // divisor 1 and so transforms to all zeros.
            _stds[col] = Math.Sqrt(sumSquaredDiff / rows);

            // Avoid division by zero
            if (_stds[col] == 0)
                _stds[col] = 1.0;
        }

        _isFitted = true;
    }

    public double[,] Transform(double[,] data)
    {
        if (!_isFitted)
            throw new InvalidOperationException("Scaler must be fitted before transforming data");

        var rows = data.GetLength(0);
        var cols = data.GetLength(1);
        var result = new double[rows, cols];

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                result[row, col] = (data[row, col] - _means[col]) / _stds[col];
            }
        }

        return result;
    }
}
