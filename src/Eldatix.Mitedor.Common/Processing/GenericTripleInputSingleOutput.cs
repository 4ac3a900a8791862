/*
 * Base for processing units that combine three typed single-value sources into one lazily computed
 * output. The constructor appends the three sources so slots 0, 1 and 2 back InputA, InputB and
 * InputC. Init declares the matching input and output types and registers a lazy output that calls
 * the subclass's Process. The setters let a slot be filled or swapped later, keeping the
 * Invalidated subscription and the per-slot constant flag in _invalidateInputs in step with the
 * slot's source.
 */
using System;

namespace Eldatix.Mitedor.Common.Processing;

///<inheritdoc/>
public abstract class GenericTripleInputSingleOutput<TInputA, TInputB, TInputC, TOutput> : MultiInputSingleOutputProcessingUnit<TOutput>
{
    /// <summary>
    /// Operation that is performed on the inputs when all inputs have been heard from, or when any input has been
    /// heard from if waitForAll is set false.
    /// </summary>
    /// <returns>The value of the operation.</returns>
    protected abstract TOutput Process();

    public ISingleDataSource<TInputA> InputA
    {
        // Returns null when slot 0 holds a source whose value type is not TInputA, because of the
        // as cast.
        get => Inputs[0] as ISingleDataSource<TInputA>;
        set
        {
            // With no slots yet, assigning appends a new slot, and assigning null leaves the input
            // list empty.
            if (Inputs.Length == 0)
            {
                if (value != null)
                {
                    AddInput(value);
                }
            }
            else if (Inputs.Length >= 1)
            {
                if (Inputs[0] != null)
                {
                    // Detaches the old source so its invalidations stop reaching this unit once it
                    // is replaced.
                    Inputs[0].Invalidated -= Inputs_Invalidated;
                }
                if (value != null)
                {
                    // The value is resolved through GetOriginalDataSource first, so the slot
                    // stores and subscribes to the resolved source, and the flag records whether
                    // that resolved source is an IConstant.
                    var source = GetOriginalDataSource(value);
                    _invalidateInputs[0] = source is IConstant;
                    Inputs[0] = source;
                    source.Invalidated += Inputs_Invalidated;
                }
                else
                {
                    // Null clears the slot but keeps it, so Inputs.Length and the indexes of later
                    // inputs stay unchanged.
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
            // InputB is appended only when exactly one slot exists; with none the setter throws,
            // so empty slots must be filled in A, B, C order.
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
                    $"Cannot assign {nameof(InputB)} because the number of inputs is not correct. Has to be 2 or more, but is {Inputs.Length}.");
            }
        }
    }

    public ISingleDataSource<TInputC> InputC
    {
        get => Inputs[2] as ISingleDataSource<TInputC>;
        set
        {
            // As with InputB, appending needs exactly two slots already present, and with fewer
            // the setter throws.
            if (Inputs.Length == 2)
            {
                if (value != null)
                {
                    AddInput(value);
                }
            }
            else if (Inputs.Length >= 3)
            {
                if (Inputs[2] != null)
                {
                    Inputs[2].Invalidated -= Inputs_Invalidated;
                }
                if (value != null)
                {
                    var source = GetOriginalDataSource(value);
                    _invalidateInputs[2] = source is IConstant;
                    Inputs[2] = source;
                    source.Invalidated += Inputs_Invalidated;
                }
                else
                {
                    _invalidateInputs[2] = false;
                    Inputs[2] = null;
                }
            }
            else
            {
                throw new InvalidOperationException(
                    $"Cannot assign {nameof(InputC)} because the number of inputs is not correct. Has to be 3 or more, but is {Inputs.Length}.");
            }
        }
    }

    protected GenericTripleInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, ISingleDataSource<TInputC> inputC, bool waitForAll = true)
        : base(waitForAll)
    {
        // The order of these calls fixes the slot indexes that the properties and InputTypes rely
        // on.
        AddInput(inputA);
        AddInput(inputB);
        AddInput(inputC);
    }

    #region Init

    protected override void Init(params object[] initParameters)
    {
        InputTypes = new[] { typeof(TInputA), typeof(TInputB), typeof(TInputC) };
        OutputTypes = new[] { typeof(TOutput) };
        // Process is not run here; the lazy source calls it when its value is requested.
        AddOutput(new LazyDataSource<TOutput>(Process));
    }

    #endregion
}
