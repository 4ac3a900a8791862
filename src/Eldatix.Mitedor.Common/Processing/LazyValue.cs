using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A value that is computed by <see cref="InitFunction"/> when it is read after an invalidation, and kept until the next one.
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public class LazyValue<T> : ILazyValue, IDisposable
{
    private readonly object _lock = new();
    private bool _isValid;
    private bool _isComputing;
    private T _value;

    /// <summary>
    /// Creates a lazy value without a function; it gives the default value until <see cref="InitFunction"/> is set.
    /// </summary>
    public LazyValue()
    {
    }

    /// <summary>
    /// Creates a lazy value.
    /// </summary>
    /// <param name="initFunction">The function that computes the value.</param>
    public LazyValue(Func<T> initFunction)
    {
        InitFunction = initFunction;
    }

    /// <summary>
    /// Gets or sets the function that computes the value.
    /// </summary>
    public Func<T> InitFunction { get; set; }

    /// <summary>
    /// Gets the value, computed once after each invalidation; a read during the computation gets the value held.
    /// </summary>
    public T Value
    {
        get
        {
            lock (_lock)
            {
                if (!_isValid && !_isComputing && InitFunction != null)
                {
                    _isComputing = true;
                    try
                    {
                        _value = InitFunction();
                        _isValid = true;
                    }
                    finally
                    {
                        _isComputing = false;
                    }
                }
                return _value;
            }
        }
    }

    /// <inheritdoc />
    public void Invalidate()
    {
        lock (_lock)
        {
            _isValid = false;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        InitFunction = null;
        _value = default;
    }
}
