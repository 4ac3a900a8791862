/*
 * Hands out slots by counting taken slots against a limit. Freed slots go to queued waiters in
 * arrival order, and every state change happens under one lock. A caller only takes a slot
 * directly when nobody is queued, so a newcomer cannot overtake a waiter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Electronics;

/// <summary>
/// A semaphore that lets its waiters in first come, first served, with a number of slots that can change while in use.
/// A release beyond the slots is ignored.
/// </summary>
public class SemaphoreQueue
{
    private readonly object _lock = new();
    private readonly LinkedList<TaskCompletionSource<bool>> _waiters = new();
    private int _concurrentCount;
    private int _taken;

    /// <summary>
    /// Starts with maxCount - initialCount slots taken. For new SemaphoreQueue(0, 1) the one slot
    /// is taken, so the first WaitAsync waits for a Release.
    /// </summary>
    public SemaphoreQueue(int initialCount, int maxCount)
    {
        _concurrentCount = maxCount;
        _taken = maxCount - initialCount;
    }

    public int ConcurrentCount
    {
        get { lock (_lock) return _concurrentCount; }
        set
        {
            lock (_lock)
            {
                // Raising the limit lets queued waiters in at once. Lowering it lets nobody in
                // until enough slots are released.
                _concurrentCount = value;
                LetWaitersIn();
            }
        }
    }

    public int AvailableSlots
    {
        get { lock (_lock) return Math.Max(0, _concurrentCount - _taken); }
    }

    public Task WaitAsync() => WaitAsync(Timeout.InfiniteTimeSpan);

    /// <returns>true when a slot was taken, false when the timeout passed first.</returns>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        LinkedListNode<TaskCompletionSource<bool>> waiter;
        lock (_lock)
        {
            if (_waiters.Count == 0 && _taken < _concurrentCount)
            {
                _taken++;
                return true;
            }

            // Continuations run asynchronously, so SetResult under the lock does not run waiter
            // code inline.
            waiter = _waiters.AddLast(new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        }

        try
        {
            // Completes with true when LetWaitersIn hands over a slot. A timeout or a cancellation
            // throws into the catch.
            return await waiter.Value.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
        {
            lock (_lock)
            {
                // A slot granted just as the wait timed out is kept rather than lost.
                if (waiter.Value.Task.IsCompletedSuccessfully)
                {
                    return true;
                }

                _waiters.Remove(waiter);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
    }

    public void Release()
    {
        lock (_lock)
        {
            if (_taken > 0)
            {
                _taken--;
            }

            LetWaitersIn();
        }
    }

    private void LetWaitersIn()
    {
        while (_waiters.Count > 0 && _taken < _concurrentCount)
        {
            var first = _waiters.First!;
            _waiters.RemoveFirst();
            _taken++;
            first.Value.SetResult(true);
        }
    }
}
