/*
 * Holds an integer count and publishes it after every change, so observers receive the current
 * count first and then each new value as it is incremented, decremented or reset.
 */
using System;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration
{
    public class ObservableCounter : IObservable<int>
    {
        private int _count;
        /// <summary>
        /// A buffer of one replays just the latest count to each new subscriber.
        /// </summary>
        private readonly ReplaySubject<int> _counterSubject = new ReplaySubject<int>(bufferSize: 1);

        public ObservableCounter()
        {
            // Publishes the starting zero so even early subscribers receive a value.
            Reset();
        }

        public IDisposable Subscribe(IObserver<int> observer)
        {
            return _counterSubject.Subscribe(observer);
        }

        public void Increment()
        {
            _count++;
            _counterSubject.OnNext(_count);
        }

        public void Decrement()
        {
            _count--;
            _counterSubject.OnNext(_count);
        }

        public void Reset()
        {
            _count = 0;
            _counterSubject.OnNext(_count);
        }
    }
}
