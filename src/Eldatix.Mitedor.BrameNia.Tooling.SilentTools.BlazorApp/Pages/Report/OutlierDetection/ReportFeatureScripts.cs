using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection
{
    /// <summary>
    /// Mathematical transformations.
    /// </summary>
    public static class MathUtils
    {
        /// <summary>
        /// Calculate the mean of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Mean of the array.</returns>
        public static double Mean(double[] values)
        {
            return values.Sum() / values.Length;
        }
        /// <summary>
        /// Calculate the standard deviation of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Standard deviation of the array.</returns>
        public static double StandardDeviation(double[] values)
        {
            double mean = Mean(values);
            return Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / values.Length);
        }
        /// <summary>
        /// Calculate the skewness of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Skewness of the array.</returns>
        public static double Skewness(double[] values)
        {
            double mean = Mean(values);
            double std = StandardDeviation(values);
            if (std == 0) return 0;
            return values.Sum(x => Math.Pow((x - mean) / std, 3)) / values.Length;
        }
        /// <summary>
        /// Calculate the kurtosis of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Kurtosis of the array.</returns>		
        public static double Kurtosis(double[] values)
        {
            double mean = Mean(values);
            double std = StandardDeviation(values);
            if (std == 0) return 0;
            return values.Sum(x => Math.Pow((x - mean) / std, 4)) / values.Length - 3;
        }
        /// <summary>
        /// Calculate the number of zero crossings in an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Number of zero crossings in the array.</returns>			
        public static int ZeroCrossings(double[] values)
        {
            int count = 0;
            for (int i = 1; i < values.Length; i++)
            {
                if (Math.Sign(values[i]) != Math.Sign(values[i - 1])) count++;
            }
            return count;
        }
        /// <summary>
        /// Calculate the energy of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Energy of the array.</returns>
        public static double Energy(double[] values)
        {
            return values.Sum(x => x * x);
        }
        /// <summary>
        /// Calculate the autocorrelation of an array.
        /// </summary>
        /// <param name="values">Array of doubles.</param>
        /// <returns>Autocorrelation of the array.</returns>
        public static double Autocorrelation(double[] values)
        {
            if (values.Length < 2) return 0;
            double[] shifted = values.Take(values.Length - 1).ToArray();
            double[] original = values.Skip(1).ToArray();
            return CorrelationCoefficient(shifted, original);
        }
        /// <summary>
        /// Calculate the correlation coefficient between two arrays.
        /// </summary>
        /// <param name="x">First array of doubles.</param>
        /// <param name="y">Second array of doubles.</param>
        /// <returns>Correlation coefficient between the two arrays.</returns>
        public static double CorrelationCoefficient(double[] x, double[] y)
        {
            if (x.Length != y.Length || x.Length == 0) return 0;
            double meanX = Mean(x), meanY = Mean(y);
            double sumProduct = x.Zip(y, (xi, yi) => (xi - meanX) * (yi - meanY)).Sum();
            double sumSquareX = Math.Sqrt(x.Sum(xi => (xi - meanX) * (xi - meanX)));
            double sumSquareY = Math.Sqrt(y.Sum(yi => (yi - meanY) * (yi - meanY)));
            if (sumSquareX == 0 || sumSquareY == 0) return 0;
            return sumProduct / (sumSquareX * sumSquareY);
        }
        /// <summary>
        /// Calculate the Euclidean distance between two points.
        /// </summary>
        /// <param name="point1">First point.</param>
        /// <param name="point2">Second point.</param>
        /// <returns>Euclidean distance between the two points.</returns>
        public static double EuclideanDistance(double[] point1, double[] point2)
        {
            return Math.Sqrt(point1.Zip(point2, (x, y) => (x - y) * (x - y)).Sum());
        }
    }

    /// <summary>
    /// Signal transformations.
    /// </summary>
    public static class SignalProcessing
    {
        /// <summary>
        /// Calculate the periodogram of a signal.
        /// </summary>
        /// <param name="signal">Signal to process.</param>
        /// <param name="samplingRate">Sampling rate of the signal.</param>
        /// <returns>Frequencies and corresponding power values.</returns>
        public static (double[] frequencies, double[] psd) Periodogram(double[] signal, double samplingRate = 1.0)
        {
            int n = signal.Length;
            var fft = FFT(signal);
            double[] psd = new double[n / 2 + 1];
            double[] frequencies = new double[n / 2 + 1];
            for (int i = 0; i <= n / 2; i++)
            {
                frequencies[i] = i * samplingRate / n;
                double real = fft[i].Real;
                double imag = fft[i].Imaginary;
                psd[i] = (real * real + imag * imag) / n;
                if (i > 0 && i < n / 2) psd[i] *= 2;
            }
            return (frequencies, psd);
        }
        /// <summary>
        /// Calculate the Fast Fourier Transform (FFT) of a signal.
        /// </summary>
        /// <param name="signal">Signal to process.</param>
        /// <returns>Array of complex numbers representing the FFT.</returns>
        public static Complex[] FFT(double[] signal)
        {
            int n = signal.Length;
            Complex[] result = new Complex[n];
            for (int k = 0; k < n; k++)
            {
                double real = 0, imag = 0;
                for (int j = 0; j < n; j++)
                {
                    double angle = -2 * Math.PI * k * j / n;
                    real += signal[j] * Math.Cos(angle);
                    imag += signal[j] * Math.Sin(angle);
                }
                result[k] = new Complex(real, imag);
            }
            return result;
        }
        public static double SpectralCentroid(double[] frequencies, double[] psd)
        {
            double numerator = frequencies.Zip(psd, (f, p) => f * p).Sum();
            double denominator = psd.Sum();
            return denominator != 0 ? numerator / denominator : 0;
        }
        /// <summary>
        /// Calculate the dominant frequency of a signal.
        /// </summary>
        /// <param name="frequencies">Frequencies of the signal.</param>
        /// <param name="psd">Power spectral density of the signal.</param>
        /// <returns>Dominant frequency.</returns>
        public static double DominantFrequency(double[] frequencies, double[] psd)
        {
            int index = 0;
            for (int i = 1; i < psd.Length; i++)
            {
                if (psd[i] > psd[index]) index = i;
            }
            return frequencies[index];
        }
    }
    /// <summary>
    /// Complex number with basic arithmetic.
    /// </summary>

    public struct Complex
    {
        public double Real { get; }
        public double Imaginary { get; }

        public Complex(double real, double imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        public static Complex operator +(Complex a, Complex b) => new Complex(a.Real + b.Real, a.Imaginary + b.Imaginary);
        public static Complex operator -(Complex a, Complex b) => new Complex(a.Real - b.Real, a.Imaginary - b.Imaginary);
        public static Complex operator *(Complex a, Complex b) =>
        new Complex(
        a.Real * b.Real - a.Imaginary * b.Imaginary,
        a.Real * b.Imaginary + a.Imaginary * b.Real);

        public double Magnitude => Math.Sqrt(Real * Real + Imaginary * Imaginary);
    }

    /// <summary>
    /// Extracts statistical and spectral features from signals.
    /// </summary>
    public class FeatureExtractor
    {
        private const double DefaultSamplingRate = 1.0;

        /// <summary>
        /// Extract features from a 2D array of signals.
        /// </summary>
        /// <param name="signals">2D array of signals.</param>
        /// <param name="samplingRate">Sampling rate of the signals.</param>
        /// <returns>2D array of extracted features.</returns>
        public double[,] ExtractFeatures(double[,] signals, double samplingRate = 1)
        {
            int numSignals = signals.GetLength(0);

            double[,] features = new double[numSignals, 9];

            for (int i = 0; i < numSignals; i++)
            {
                double[] signal = ExtractSignal(signals, i);
                double[] signalFeatures = ExtractSingleSignalFeatures(signal, samplingRate);

                for (int j = 0; j < 9; j++)
                {
                    features[i, j] = signalFeatures[j];
                }
            }

            return features;
        }
        /// <summary>
        /// Extract a single signal from a 2D array of signals.
        /// </summary>
        /// <param name="signals">2D array of signals.</param>
        /// <param name="signalIndex">Index of the signal to extract.</param>
        /// <returns>Array of doubles representing the extracted signal.</returns>
        private double[] ExtractSignal(double[,] signals, int signalIndex)
        {
            int numPoints = signals.GetLength(1);
            double[] signal = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                signal[i] = signals[signalIndex, i];
            }
            return signal;
        }

        /// <summary>
        /// Extract features from a single signal.
        /// </summary>
        /// <param name="signal">Array of doubles representing the signal.</param>
        /// <param name="samplingRate">Sampling rate of the signal.</param>
        /// <returns>Array of extracted features.</returns>
        private double[] ExtractSingleSignalFeatures(double[] signal, double samplingRate)
        {
            double mean = MathUtils.Mean(signal);
            double std = MathUtils.StandardDeviation(signal);
            double skewness = MathUtils.Skewness(signal);
            double kurtosis = MathUtils.Kurtosis(signal);

            var (frequencies, psd) = SignalProcessing.Periodogram(signal,samplingRate);
            double dominantFrequency = SignalProcessing.DominantFrequency(frequencies, psd);
            double spectralCentroid = SignalProcessing.SpectralCentroid(frequencies, psd);

            int zeroCrossings = MathUtils.ZeroCrossings(signal);
            double energy = MathUtils.Energy(signal);
            double autocorrelation = MathUtils.Autocorrelation(signal);

            return new[] { mean, std, skewness, kurtosis, dominantFrequency, spectralCentroid, zeroCrossings, energy, autocorrelation };
        }
    }
}
