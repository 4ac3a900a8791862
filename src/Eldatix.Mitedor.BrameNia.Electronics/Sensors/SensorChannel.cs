/*
 * Wraps one DataSource<double> and forwards output, index, invalidation events, subscriptions and
 * disposal to it, while counting each value added through it. Description is stored on the channel
 * itself, not on the wrapped source.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
    /// <summary>
    /// Contains a channel of the sensor and its value and description.
    /// </summary>
    public class SensorChannel : ISingleDataSource<double>, IDataSourceProxy
    {
        private readonly DataSource<double> _dataSource = new();

        /// <summary>
        /// Counts calls to either AddValue overload and is never reset here.
        /// </summary>
        public ulong TotalSamplesCount { get; private set; }

        public double Output => _dataSource.Output;

        public Type OutputType => _dataSource.OutputType;

        public long? Index => _dataSource.Index;

        public ISingleDataSource OriginalSource => _dataSource;

        public event EventHandler<IndexedInvalidateEventArgs> Invalidated
        {
            // Handlers are attached to the wrapped source, so they see its invalidations directly.
            add => ((IDataSource)_dataSource).Invalidated += value;
            remove => ((IDataSource)_dataSource).Invalidated -= value;
        }

        public string Description { get; set; }

        public void AddValue(double value)
        {
            _dataSource.AddData(value);
            TotalSamplesCount++;
        }

        public void AddValue(long index, double value)
        {
            // This passes the caller's index along with a true flag, whereas the other overload
            // passes no index.
            _dataSource.AddData(value, index, true);
            TotalSamplesCount++;
        }

        public IDisposable Subscribe(IObserver<double> observer)
        {
            return _dataSource.Subscribe(observer);
        }

        public void Dispose()
        {
            _dataSource.Dispose();
        }

        public IObservable<LongIndexedValue<double>> WithIndex()
        {
            return ((ISingleDataSource<double>)_dataSource).WithIndex();
        }
    }
}
