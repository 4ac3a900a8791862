using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Creates a sum of several inputs with each input being multiplied by a given weight, and the result of the sum is divided by the total weight.
/// </summary>
public class WeightedSum : MultiInputSingleOutputProcessingUnit<double, double>
{
    private readonly (ISingleDataSource<double>, double)[] inCutCertaintySources;
    private readonly double weightSum;

    /// <summary>
    /// Creates an instance of the weighted sum processing unit.
    /// </summary>
    /// <param name="inCutCertaintySources">Tuples of data sources and weights.</param>
    /// <exception cref="ArgumentException"></exception>
    public WeightedSum(params (ISingleDataSource<double>, double)[] inCutCertaintySources) : base(false)
    {
        if (inCutCertaintySources == null || inCutCertaintySources.Length == 0)
        {
            throw new ArgumentException($"{nameof(inCutCertaintySources)} length cannot be zero.");
        }
        this.inCutCertaintySources = inCutCertaintySources;

        InputTypes = new Type[inCutCertaintySources.Length];
        InputTypes.Populate(typeof(double));

        _inputUnits = new List<ISingleDataSource<double>>(inCutCertaintySources.Length);

        foreach (var sourceWithWeight in inCutCertaintySources)
        {
            AddInput(sourceWithWeight.Item1);
            weightSum += sourceWithWeight.Item2;
        }
    }

    /// <inheritdoc/>
    protected override void Init(params object[] initParameters)
    {
        OutputTypes = new[] { typeof(double) };
        AddOutput(new LazyDataSource<double>(Process));
    }

    /// <summary>
    /// Computes the weighted sum.
    /// </summary>
    /// <returns></returns>
    private double Process()
    {
        var result = 0d;

        // For each input and weight
        foreach (var sourceAndWeight in inCutCertaintySources)
        {
            var source = sourceAndWeight.Item1;
            var weight = sourceAndWeight.Item2;

            // Add the weighted inputs to result value
            result += (weight / weightSum) * source.Output;
        }
        return result;
    }
}
