/*
 * Passes one of several same-typed inputs straight through as its only output, chosen by index.
 * The overridden AddOutput keeps exactly one output, detaching the old one's handler first. An
 * invalidation is forwarded only when it comes from the currently selected input, while
 * InputSelectorAction runs for every input.
 */
using System;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing;

public class InputSelector<T> : MultiInputSingleOutputProcessingUnit<T>
{
    public int SelectedInputIndex { get; private set; }

    public Action InputSelectorAction { get; set; } = () => { };

    public InputSelector(params ISingleDataSource<T>[] inputs) : base()
    {
        InputTypes = new Type[inputs.Length];
        InputTypes.Populate(typeof(T));
        foreach (var input in inputs)
        {
            AddInput(input);
        }
        // Index 0 is selected at start, matching the default of SelectedInputIndex, and an empty
        // input array throws here.
        AddOutput(inputs[0]);
    }

    #region Init

    protected override void Init(params object[] initParameters)
    {
        OutputTypes = new[] { typeof(T) };
    }

    #endregion

    #region Input Selection

    /// <summary>
    /// A call from the selector itself switches the input without invalidating.
    /// </summary>
    public void SetSelectedIndex(object sender, int value) => SetSelectedIndex(value, sender != this);

    public void SetSelectedIndex(int value, bool isInvalidateOnUpdate = true)
    {
        // Repeated or out-of-range indices change nothing.
        if (SelectedInputIndex != value && value < Inputs.Length && value >= 0)
        {
            SelectedInputIndex = value;
            AddOutput(Inputs[value]);
            if (isInvalidateOnUpdate)
            {
                Invalidate(Index);
            }
        }
    }

    #endregion

    protected override void AddOutput(ISingleDataSource outputProcessingUnit)
    {
        if (Outputs.Length > 0)
        {
            Outputs[0].Invalidated -= OutputProcessingUnit_Invalidated;
        }
        ClearOutputs();
        base.AddOutput(outputProcessingUnit);
    }

    protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        InputSelectorAction();
        Index = args.Index;
        // Invalidations from inputs that are not selected update Index but are not passed on.
        if (sender == Outputs[0])
        {
            Invalidate(Index);
        }
    }
}
