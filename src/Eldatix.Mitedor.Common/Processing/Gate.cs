using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A gate that redirects the input on inputA to the output if the input on inputB is true.
/// If the input on inputB is false a configurable default value is assigned to the output.
/// If no default value is configured default(TValue) is used.
/// The gate is opened/ closed if the input on inputB changes to its respective value.
/// When the gate is open changes on inputA redirects to the output, else the output stays unchanged.
/// </summary>
/// <typeparam name="T">Type of input and output.</typeparam>
public class Gate<T> : GenericDualInputSingleOutput<T, bool, T>
{
    /// <summary>
    /// Gets or sets the value that is sent to the output when the output is closed.
    /// </summary>
    public T DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets if invalidation should also occur when gate is closed.
    /// Usefull for enabling/ disabling gates from higher logic.
    /// </summary>
    public bool IsInvalidateOnClosed { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Gate{T}"/> class with inputs for inputA, inputB and waitForBoth and outputs for output.
    /// defaultValue is not set to any other value than, default(T), i.e., this move the responsibility of default value selection to
    ///  the subscriber of the output data source.
    /// </summary>
    /// <param name="inputA">Input from source that may or may not be gate through.</param>
    /// <param name="inputB">Input indicating if the gate is open or closed.</param>
    /// <param name="waitForBoth">If true the operation method will wait for input on both inputA and inputB before triggering,
    /// else it will triggers on any invalidation of the inputs (but output is only invalidated when specified..)</param>
    public Gate(ISingleDataSource<T> inputA, ISingleDataSource<bool> inputB, bool waitForBoth = false, bool isInvalidateOnClosed = false) : base(inputA, inputB, waitForBoth)
    {
        DefaultValue = default!;
        IsInvalidateOnClosed = isInvalidateOnClosed;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Gate{T}"/> class with inputs for inputA, inputB and waitForBoth and outputs for output.
    /// The input and output both share the type given as generic parameter and the specified default value.
    /// </summary>
    /// <param name="inputA">Input from source that may or may not be gate through.</param>
    /// <param name="inputB">Input indicating if the gate is open or closed.</param>
    /// <param name="defaultValue">Value that is assigned to the output when the gate is closed.</param>
    /// <param name="waitForBoth">If true the operation method will wait for input on both inputA and inputB before triggering,
    /// else it will triggers on any input invalidation.</param>
    public Gate(ISingleDataSource<T> inputA, ISingleDataSource<bool> inputB, T defaultValue, bool waitForBoth = false, bool isInvalidateOnClosed = false) : base(inputA, inputB, waitForBoth)
    {
        DefaultValue = defaultValue;
        IsInvalidateOnClosed = isInvalidateOnClosed;
    }

    #region Process

    /// <summary>
    /// Process function that sets input to output when input B is true.
    /// Sets the odefault value to output when input B is false.
    /// </summary>
    [ExcludeFromCodeCoverage]
    protected override T Process()
    {
        if (InputB.Output)
        {
            return InputA.Output;
        }
        return DefaultValue;
    }

    protected override bool ShouldInvalidateOutputCheck()
        => InputB.Output || IsInvalidateOnClosed;

    #endregion
}
