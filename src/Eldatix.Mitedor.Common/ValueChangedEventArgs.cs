/*
 * Carries the previous and new value of a change to event handlers, both fixed at construction.
 */
using System;

namespace Eldatix.Mitedor.Common;

public class ValueChangedEventArgs<T> : EventArgs
{
    public T OldValue { get; }
    public T NewValue { get; }

    public ValueChangedEventArgs(T oldValue, T newValue)
    {
        this.OldValue = oldValue;
        this.NewValue = newValue;
    }
}
