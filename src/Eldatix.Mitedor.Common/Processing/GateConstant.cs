using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A constant gate that is either open or closed to input.
/// </summary>
/// <typeparam name="T">Type of input and output.</typeparam>
public class GateConstant<T> : GenericSingleProcessingUnit<T, T>
{
    /// <summary>
    /// Gets or sets the value that is sent to the output when the output is closed.
    /// </summary>
    public T DefaultValue { get; set; }

    public bool IsOpen { get; set; }

    /// <summary>
    /// Gets or sets if invalidation should also occur when gate is closed.
    /// Usefull for lower sample rate invalidations on an open gate.
    /// </summary>
    public bool IsInvalidateOnClosed { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GateConstant{T}"/> class with inputs for input and a static open/ closed value, and outputs for redirected output.
    /// The input and output both share the type given as generic parameter and the specified default value.
    /// </summary>
    /// <param name="inputA">Input from source that may or may not be gate through.</param>
    /// <param name="isOpen">Indicates if the gate is open or closed.</param>
    /// <param name="isInvalidateOnClosed">Indicates if invalidation should be done even if the gate is closed, for example in low sample rates that should invalidate on open.</param>
    public GateConstant(ISingleDataSource<T> inputA, bool isOpen, bool isInvalidateOnClosed = false) : base(inputA)
    {
        IsOpen = isOpen;
        DefaultValue = default!;
        IsInvalidateOnClosed= isInvalidateOnClosed;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GateConstant{T}"/> class with inputs for input and a static open/ closed value, and outputs for redirected output.
    /// The input and output both share the type given as generic parameter and the specified default value.
    /// </summary>
    /// <param name="inputA">Input from source that may or may not be gate through.</param>
    /// <param name="isOpen">Indicates if the gate is open or closed.</param>
    /// <param name="defaultValue">Value that is assigned to the output when the gate is closed.</param>
    /// <param name="isInvalidateOnClosed">Indicates if invalidation should be done even if the gate is closed, for example in low sample rates that should invalidate on open.</param>
    public GateConstant(ISingleDataSource<T> inputA, bool isOpen, T defaultValue, bool isInvalidateOnClosed = false) : base(inputA)
    {
        IsOpen = isOpen;
        DefaultValue = defaultValue;
        IsInvalidateOnClosed= isInvalidateOnClosed;
    }

    #region Events

    protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        if (IsOpen || IsInvalidateOnClosed)
        {
            base.Input_Invalidated(sender, args);
        }
    }

    #endregion

    #region Process

    protected override T Process()
    {
        if (IsOpen)
        {
            return InputValue;
        }
        return DefaultValue;
    }

    #endregion
}
