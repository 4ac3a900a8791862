// Stand-in for the Lomont FFT library (namespace Lomont, class LomontFFT), which no package registry serves.
// It holds only what Eldatix.Mitedor.Common.Processing.Fft calls, written from that caller, and hands the
// transform on to MathNet.Numerics.
using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Lomont;

/// <summary>
/// Fast Fourier transform with the parameters (A, B): the forward transform of x is
/// n^((A-1)/2) * sum_j x_j * e^(2*pi*i*B*j*k/n).
/// </summary>
public class LomontFFT
{
    /// <summary>
    /// Gets or sets the scaling parameter: 1 gives no scaling of the forward transform.
    /// </summary>
    public int A { get; set; }

    /// <summary>
    /// Gets or sets the sign of the exponent: -1 is the usual signal-processing forward transform.
    /// </summary>
    public int B { get; set; } = 1;

    /// <summary>
    /// Forward transform of real samples, in place. On return data[0] holds the real value of bin 0, data[1] the real
    /// value of bin n/2, and data[2k], data[2k+1] the real and imaginary parts of bin k, for k from 1 to n/2 - 1.
    /// </summary>
    /// <param name="data">The real samples; the length is a power of two.</param>
    /// <param name="forward">Only the forward transform is used.</param>
    public void RealFFT(double[] data, bool forward)
    {
        if (!forward)
        {
            throw new NotSupportedException("Only the forward real transform is used by this product.");
        }

        var n = data.Length;
        var bins = new Complex[n];
        for (var i = 0; i < n; i++)
        {
            bins[i] = new Complex(data[i], 0);
        }

        Fourier.Forward(bins, B > 0 ? FourierOptions.NoScaling | FourierOptions.InverseExponent : FourierOptions.NoScaling);

        var scale = Math.Pow(n, (A - 1) / 2.0);
        data[0] = bins[0].Real * scale;
        data[1] = bins[n / 2].Real * scale;
        for (var k = 1; k < n / 2; k++)
        {
            data[2 * k] = bins[k].Real * scale;
            data[2 * k + 1] = bins[k].Imaginary * scale;
        }
    }
}
