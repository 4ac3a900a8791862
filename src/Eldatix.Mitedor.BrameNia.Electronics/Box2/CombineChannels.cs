using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

public class CombineChannels : GenericDualInputSingleOutput<double, double, double>
{
    private bool isInputBInvalidated;
    private readonly FixedSizeList<double> buffer;
    private double lastAverage;
    private int lastInvalidatedIndex = -1;

    public CombineChannels(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, int bufferSize)
        : base(inputA, inputB, false)
    {
        buffer = new FixedSizeList<double>(bufferSize);
    }

    public int BufferSize
    {
        get => buffer.Size;
        set => buffer.Size = value;
    }

    protected override double Process()
    {
        if (lastInvalidatedIndex != 0)
        {
            return lastAverage;
        }

        return InputA.Output;
    }

    protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        var invalidatedIndex = Array.IndexOf(Inputs, sender);

        // Set if invalidated by input B, to know that it has been invalidated once
        if (!isInputBInvalidated && invalidatedIndex == 1)
        {
            isInputBInvalidated = true;
        }

        // If input A was invalidated last time and input B now, it is time to update the average.
        if (lastInvalidatedIndex == 0 && invalidatedIndex == 1)
        {
            lastAverage = Calculations.AverageFallback(buffer);
        }

        // If input A was invalidated, update the buffer
        if (invalidatedIndex == 0)
        {
            buffer.Add(InputA.Output);
        }

        lastInvalidatedIndex = invalidatedIndex;

        // Only invalidate output if input B have been invalidated once
        if (!isInputBInvalidated)
        {
            return;
        }

        // invalidate if input A was invalidated or if input B was invalidated (and buffer is full)
        if (invalidatedIndex == 0 || buffer.IsFull)
        {
            base.Inputs_Invalidated(sender, args);
        }
    }

    public void Reset()
    {
        buffer.Clear();
        isInputBInvalidated = false;
        lastAverage = 0;
    }
}
