using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Processinge unit that operates on two inputs and has a singe output.
/// Timing between the two inputs can be managed with the flag waitforBoth.
///
/// Use cases for this class can be a slope calculator. Take the difference between value from 0 and 1 in the operation, divided by timestamp difference between value 0 and 1.
///
/// Implement an operation function in the class deriviations for peforming the customized operation.
/// </summary>
public abstract class GenericDualInputSingleOutput<TInputA, TInputB, TOutput> : MultiInputSingleOutputProcessingUnit<TOutput>
{
    /// <summary>
    /// Operation that is performed on the inputs when both inputs have been heard from or any input has been
    /// heard from if waitForBoth is set false if any of the 2 inputs have been heared from.
    /// </summary>
    /// <returns>The value of the operation.</returns>
    protected abstract TOutput Process();

    public ISingleDataSource<TInputA> InputA
    {
        get => Inputs[0] as ISingleDataSource<TInputA>;
        set
        {
            if (Inputs.Length == 0)
            {
                if(value != null)
                {
                    AddInput(value);
                }
            }
            else if (Inputs.Length >= 1)
            {
                if (Inputs[0] != null)
                {
                    Inputs[0].Invalidated -= Inputs_Invalidated;
                }
                if (value != null)
                {
                    var source = GetOriginalDataSource(value);
                    _invalidateInputs[0] = source is IConstant;
                    Inputs[0] = source;
                    source.Invalidated += Inputs_Invalidated;
                }
                else
                {
                    _invalidateInputs[0] = false;
                    Inputs[0] = null;
                }
            }
            else
            {
                throw new InvalidOperationException(
                   $"Cannot assign {nameof(InputA)} because the number of inputs is not correct. Has to be 1 or more, but is {Inputs.Length}.");
            }
        }
    }

    public ISingleDataSource<TInputB> InputB
    {
        get => Inputs[1] as ISingleDataSource<TInputB>;
        set
        {
            if (Inputs.Length == 1)
            {
                if (value != null)
                {
                    AddInput(value);
                }
            }
            else if (Inputs.Length >= 2)
            {
                if (Inputs[1] != null)
                {
                    Inputs[1].Invalidated -= Inputs_Invalidated;
                }
                if (value != null)
                {
                    var source = GetOriginalDataSource(value);
                    _invalidateInputs[1] = source is IConstant;
                    Inputs[1] = source;
                    source.Invalidated += Inputs_Invalidated;
                }
                else
                {
                    _invalidateInputs[1] = false;
                    Inputs[1] = null;
                }
            }
            else
            {
                throw new InvalidOperationException(
                    $"Cannot assign {nameof(InputB)} because the number of inputs is not correct. Has to be 1 or more, but is {Inputs.Length}.");
            }
        }
    }

    protected GenericDualInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, bool waitForBoth = true)
        : base(waitForBoth)
    {
        AddInput(inputA);
        AddInput(inputB);
    }

    #region Init
    protected override void Init(params object[] initParameters)
    {
        InputTypes = new[] { typeof(TInputA), typeof(TInputB) };
        OutputTypes = new[] { typeof(TOutput) };
        AddOutput(new LazyDataSource<TOutput>(Process));
    }
    #endregion

}
