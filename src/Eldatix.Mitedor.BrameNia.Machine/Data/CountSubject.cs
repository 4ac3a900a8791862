using System;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.Machine.Data
{
    /// <summary>
    /// A subject that knows how many observers are subscribed to it, so that a request nobody handles can be refused.
    /// </summary>
    public class CountSubject<T> : ISubject<T>
    {
        private readonly Subject<T> subject = new();
        private int count;

        /// <summary>
        /// The number of current subscribers.
        /// </summary>
        public int Count => Volatile.Read(ref count);

        public void OnNext(T value) => subject.OnNext(value);

        public void OnError(Exception error) => subject.OnError(error);

        public void OnCompleted() => subject.OnCompleted();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var subscription = subject.Subscribe(observer);
            Interlocked.Increment(ref count);
            return Disposable.Create(() =>
            {
                subscription.Dispose();
                Interlocked.Decrement(ref count);
            });
        }
    }
}
