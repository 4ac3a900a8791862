/*
 * Computes a windowed magnitude spectrum of a double[] input, with a matching array of bin
 * frequencies as a second output. Init builds two lazy outputs: index 0 holds the frequencies,
 * from WindowSize and SampleRate, and index 1 holds the spectrum, from the input through a cached
 * Hann window. Changing WindowSize rebuilds the window and the frequencies, and changing
 * SampleRate rebuilds only the frequencies. Both setters call _frequencies, so it must exist
 * before they run.
 */
using Eldatix.Mitedor.Common.Math;
using System;

namespace Eldatix.Mitedor.Common.Processing;

public class Fft : MultiProcessingUnit, IFrequencyDomainDataSource, ISampleRateDependent
{
    private int _WindowSize = 1024;
    private LazyValue<double[]> _FftWindow;
    private double _sampleRate = 1;
    private LazyDataSource<double[]> _frequencies;

    public virtual int WindowSize
    {
        get => _WindowSize;
        set
        {
            // Values that are equal to the current size or fail IsPowerOfTwo are ignored silently,
            // so the previous size stays.
            if (!Equals(_WindowSize, value) && Calculations.IsPowerOfTwo((ulong)value))
            {
                _WindowSize = value;
                _FftWindow?.Invalidate();
                _frequencies.Invalidate(Index);
            }
        }
    }

    public double SampleRate
    {
        get => _sampleRate;
        set
        {
            if (!Equals(_sampleRate, value) && value > 0)
            {
                _sampleRate = value;
                _frequencies.Invalidate(Index);
            }
        }
    }

    public ISingleDataSource<double[]> Frequencies => _frequencies;

    /// <summary>
    /// Index 1 follows from the order of the AddOutput calls in Init.
    /// </summary>
    public ISingleDataSource<double[]> Values => Outputs[1] as ISingleDataSource<double[]>;

    private Fft(ISingleDataSource<double[]> input) : base(true)
    {
        AddInput(input);
    }

    public Fft(ISingleDataSource<double[]> input, int windowSize, double sampleRate)
        : this(input)
    {
        // These go through the setters, so a rejected value leaves the field defaults, 1024 and 1.
        WindowSize = windowSize;
        SampleRate = sampleRate;
    }

    #region Init

    protected override void Init(params object[] initParameters)
    {
        InputTypes = new[] { typeof(double[]) };
        OutputTypes = new Type[] { typeof(double[]), typeof(double[]) };

        _FftWindow = new LazyValue<double[]>(() => WindowFunctions.Hann(WindowSize));
        _frequencies = new LazyDataSource<double[]>(GenerateFrequencyArray);
        AddOutput(_frequencies);
        AddOutput(new LazyDataSource<double[]>(Process));

        // The frequency output depends only on the two properties, whose setters invalidate it
        // themselves, so its flag is cleared.
        _invalidateOutputIndex[0] = false;
    }

    #endregion

    #region Process

    private double[] GenerateFrequencyArray()
    {
        var outputLength = WindowSize / 2;
        var frequencyStep = SampleRate / WindowSize;
        var output = new double[outputLength];
        for (var i = 0; i < outputLength; i++)
        {
            // Bin centres: with a window of 1024 at rate 1024 the step is 1, giving 0.5, 1.5 …
            // 511.5.
            output[i] = (i + .5) * frequencyStep;
        }
        return output;
    }

    /// <summary>
    /// Calculates an autospectrum of the first half of all FFT values based on the window and signalvalues provided.
    /// </summary>
    private double[] Process()
    {
        var signalValues = (Inputs[0] as ISingleDataSource<double[]>).Output;
        var window = _FftWindow.Value;
        var outputLength = WindowSize / 2;
        var output = new double[outputLength];
        if (signalValues.Length == 0) return output;
        var phasors = new double[window.Length];
        // Shorter input is zero-padded by the fresh array, and longer input is cut to the window
        // length.
        for (var i = 0; i < System.Math.Min(signalValues.Length, window.Length); i++)
        {
            phasors[i] = signalValues[i] * window[i];
        }
        var fft = new Lomont.LomontFFT { A = 1, B = -1 };
        fft.RealFFT(phasors, true);
        // The loops read the transformed array with entries 0 and 1 as single real values and
        // later entries as real and imaginary pairs.
        output[0] = System.Math.Abs(phasors[0]);
        for (var i = 1; i < outputLength - 1; i++)
        {
            output[i] = System.Math.Sqrt(System.Math.Pow(phasors[2 * i], 2) + System.Math.Pow(phasors[2 * i + 1], 2));
        }
        output[^1] = System.Math.Abs(phasors[1]);
        return output;
    }

    #endregion
}
