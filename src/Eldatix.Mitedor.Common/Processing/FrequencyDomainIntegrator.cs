using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Integrates the frequencies and values supplied by a frequency domain input source.
/// </summary>
public class FrequencyDomainIntegrator : MultiProcessingUnit, IFrequencyDomainDataSource
{
    private LazyDataSource<double[]> _output;

    public ISingleDataSource<double[]> Frequencies => Outputs[0] as ISingleDataSource<double[]>;
    public ISingleDataSource<double[]> Values => Outputs[1] as ISingleDataSource<double[]>;

    public FrequencyDomainIntegrator(ISingleDataSource<double[]> sourceFrequencies, ISingleDataSource<double[]> sourceValues) :
        base()
    {
        AddInput(sourceFrequencies);
        AddInput(sourceValues);
        PostInit();
    }

    public FrequencyDomainIntegrator(IFrequencyDomainDataSource input) :
        base()
    {
        AddInput(input.Frequencies);
        AddInput(input.Values);
        PostInit();
    }

    #region Init

    protected override void Init(params object[] initParameters)
    {
        InputTypes = new[] { typeof(double[]), typeof(double[]) };
        OutputTypes = new[] { typeof(double[]), typeof(double[]) };

        _output = new LazyDataSource<double[]>(Process);
    }

    private void PostInit()
    {
        if (Outputs.Length == 1)
        {
            AddOutput(_output);
        }
    }

    protected override void AddInput(ISingleDataSource inputProcessingUnit)
    {
        base.AddInput(inputProcessingUnit);
        if (Inputs.Length == 1)
        {
            AddOutput(inputProcessingUnit); // The frequency vector for the output stays the same as the input
        }
    }

    #endregion

    #region Process

    /// <summary>
    /// Integrates the spectrum values by dividing each value by the angular frequency of its frequency bin.
    /// </summary>
    private double[] Process()
    {
        var frequencies = (Inputs[0] as ISingleDataSource<double[]>).Output;
        var signalValues = (Inputs[1] as ISingleDataSource<double[]>).Output;
        var output = new double[signalValues.Length];
        for (var i = 0; i < output.Length; i++)
        {
            output[i] = signalValues[i] / (2 * System.Math.PI * frequencies[i]);
        }
        return output;
    }

    #endregion
}
