using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A chain of processing units that acts as one: its output is the output of the last unit added,
/// and it invalidates when that unit does.
/// </summary>
/// <typeparam name="TInput">The type of the input of the first unit.</typeparam>
/// <typeparam name="TOutput">The type of the output of the last unit.</typeparam>
public abstract class SingleProcessingPipeline<TInput, TOutput> : SingleOutputProcessingUnit<TOutput>
{
    private readonly List<ISingleDataSource> _processingUnits = new();

    /// <summary>
    /// Gets the units, in the order they were added.
    /// </summary>
    public IReadOnlyList<ISingleDataSource> ProcessingUnits => _processingUnits;

    /// <summary>
    /// Gets the first unit.
    /// </summary>
    public ISingleDataSource First => _processingUnits.FirstOrDefault();

    /// <inheritdoc />
    public override TOutput Output => _processingUnits.Count > 0 ? ((ISingleDataSource<TOutput>)_processingUnits[^1]).Output : default;

    /// <summary>
    /// Adds a unit to the end of the pipeline; it becomes the output.
    /// </summary>
    protected void AddProcessingUnit(ISingleDataSource processingUnit)
    {
        if (_processingUnits.Count > 0)
        {
            _processingUnits[^1].Invalidated -= Last_Invalidated;
        }
        _processingUnits.Add(processingUnit);
        processingUnit.Invalidated += Last_Invalidated;
    }

    private void Last_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        Invalidate(args.Index);
    }

    protected override long? GetIndexFromInput()
    {
        return _processingUnits.LastOrDefault()?.Index;
    }

    public override void Dispose()
    {
        base.Dispose();
        if (_processingUnits.Count > 0)
        {
            _processingUnits[^1].Invalidated -= Last_Invalidated;
        }
        foreach (var processingUnit in _processingUnits)
        {
            processingUnit.Dispose();
        }
    }
}
