using System;

namespace Eldatix.Mitedor.Common;

/// <summary>
/// Progress that converts each reported value (e.g. maps a part's 0..1 to its share of the whole) and reports the
/// result to the relay targets.
/// </summary>
public class RelayProgress<T> : IProgress<T>
{
    private readonly Func<T, T> _convert;
    private readonly IProgress<T>?[] _relayTargets;

    public RelayProgress(Func<T, T> convert, params IProgress<T>?[]? relayTargets)
    {
        _convert = convert;
        _relayTargets = relayTargets ?? [];
    }

    public void Report(T value)
    {
        var converted = _convert(value);
        foreach (var relayTarget in _relayTargets)
        {
            relayTarget?.Report(converted);
        }
    }
}
