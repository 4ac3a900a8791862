using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// The Indexer class is an operation to include an index number together with the result output result.
/// This could be used by e.g. an overlapped short-time FFT that should have proper indexing in order to keep track
/// of the buffer/ array when it goes out of the slask numeric units.
/// </summary>
public class Indexer<TInput> : GenericSingleProcessingUnit<TInput, LongIndexedValue<TInput>>
{
    public IIndexSource IndexSource { get; set; }

    public Indexer(ISingleDataSource<TInput> input) : base(input)
    {
        if (Input is IIndexSource)
        {
            IndexSource = Input as IIndexSource;
        }
        else
        {
            throw new ArgumentException("Input must be of type IIndexSource.");
        }
    }

    public Indexer(ISingleDataSource<TInput> input, IIndexSource indexSource) : base(input)
    {
        IndexSource = indexSource ?? throw new ArgumentException("IndexSource cannot be null.");
    }

    protected override LongIndexedValue<TInput> Process()
    {
        return new(Index.HasValue ? Index.Value : (IndexSource.Index ?? 0), InputValue);
    }
}
