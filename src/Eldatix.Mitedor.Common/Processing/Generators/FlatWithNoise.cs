using System;
using System.Threading;

namespace Eldatix.Mitedor.Common.Processing.Generators
{
    /// <summary>
    /// Transmits a value as <see cref="_target"/> with added noise up to the maximum allowed <see cref="_variationMaximum"/> at a rate based on the sample rate and buffer, at intervals decided by <see cref="_newSampleTimer"/>.
    /// </summary>
    public class FlatWithNoise : ISingleDataSource<double>
    {
        private readonly DataSource<double> _dataSource = new();
        private double _target;
        private double _variationMaximum;
        private int _bufferSize;

        private Timer _newSampleTimer;

        /// <summary>
        /// Starts a timer sending new data at a rate depending on the sample rate and buffer size.
        /// </summary>
        /// <param name="sampleRate"></param>
        /// <param name="target"></param>
        /// <param name="variationMaximum"></param>
        /// <param name="bufferSize"></param>
        public void Start(double sampleRate, double target, double variationMaximum, int bufferSize)
        {
            if (_newSampleTimer == null)
            {
                var period = TimeSpan.FromMilliseconds(1000.0 / (sampleRate / bufferSize));
                _target = target;
                _variationMaximum = variationMaximum;
                _bufferSize = bufferSize;

                _newSampleTimer = new System.Threading.Timer(NewSampleCallback, null, period, period);
            }
        }

        private void NewSampleCallback(object state)
        {
            Random r = new Random();

            for (int i = 0; i < _bufferSize; i++)
            {
                double noise = (r.NextDouble() * _variationMaximum * 2) - _variationMaximum;

                _dataSource.AddData(_target + noise);
            }
        }

        /// <summary>
        /// Stops and disposes <see cref="_newSampleTimer"/>.
        /// </summary>
        public void Stop()
        {
            _newSampleTimer?.Dispose();
            _newSampleTimer = null;
        }

        /// <summary>
        /// Allows to change target value or noise maximum while the generator is running.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="variationMaximum"></param>
        public void SetTargetAndNoise(double target, double variationMaximum)
        {
            _target = target;
            _variationMaximum = variationMaximum;
        }
        
        #region IDataSource implementations
        /// <inheritdoc />
        public double Output => _dataSource.Output;

        /// <inheritdoc />
        public Type OutputType => _dataSource.OutputType;

        /// <inheritdoc />
        public string Description
        {
            get => _dataSource.Description;
            set => _dataSource.Description = value;
        }

        /// <inheritdoc />
        public long? Index => _dataSource.Index;

        /// <inheritdoc />
        public event EventHandler<IndexedInvalidateEventArgs>? Invalidated
        {
            add => _dataSource.Invalidated += value;
            remove => _dataSource.Invalidated -= value;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _dataSource.Dispose();
        }

        /// <inheritdoc />
        public IDisposable Subscribe(IObserver<double> observer)
        {
            return _dataSource.Subscribe(observer);
        }

        /// <inheritdoc />
        public IObservable<LongIndexedValue<double>> WithIndex()
        {
            return _dataSource.WithIndex();
        }
        #endregion
    }
}
