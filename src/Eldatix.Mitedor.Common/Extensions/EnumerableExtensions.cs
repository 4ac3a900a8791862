/*
 * Disposes each item of a sequence in turn; a null sequence does nothing and null items are
 * skipped.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Extensions;

public static class EnumerableExtensions
{
    public static void DisposeItems(this IEnumerable<IDisposable> disposables)
    {
        if (disposables == null)
        {
            return;
        }

        foreach (var disposable in disposables)
        {
            disposable?.Dispose();
        }
    }
}
