using System;
using System.Threading;

namespace Eldatix.Mitedor.Common.Processing.Generators
{
    using Math = System.Math;

    /// <summary>
    /// Generates 1 or more sine waves combined into one with full support for changes while running.
    /// </summary>
    public class SineWithNoise : ISingleDataSource<double>
    {
        private int _bufferSize;
        private double _noiseMaximum;

        private double[] _amplitudes = Array.Empty<double>();
        private double[] _frequencies = Array.Empty<double>();

        private double _sampleRate;

        private readonly DataSource<double> _dataSource = new();
        private Timer _newSampleTimer;

        private ulong iteration = 0;

        /// <summary>
        /// Creates a new instance of <see cref="SineWithNoise"/>.
        /// </summary>
        /// <param name="sampleRate">The rate at which you would like to process samples.</param>
        /// <param name="bufferSize">The amount of samples to process at any given time.</param>
        public SineWithNoise(double sampleRate, int bufferSize)
        {
            this._bufferSize = bufferSize;
            this._sampleRate = sampleRate;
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
        #endregion

        /// <summary>
        /// Starts a timer sending new data at a rate depending on the sample rate and buffer size.
        /// </summary>
        /// <param name="frequencies">An array illustrating frequency of each individual sine that shall be combined. E.g,: 400, 5500, 650</param>
        /// <param name="amplitudes">An array illustrating the amplitude of each individual sine that shall be combined. E.g,: 1.0, 0.6, 0.9</param>
        /// <param name="noiseMaximum">The max amplitude of the noise added over the signal.</param>
        public void Start(double[] frequencies, double[] amplitudes, double noiseMaximum = 0)
        {
            if (_newSampleTimer == null)
            {
                ValidateFrequencies(frequencies);
                _noiseMaximum = noiseMaximum;
                _amplitudes = amplitudes;
                _frequencies = frequencies;
                iteration = 0;

                var period = TimeSpan.FromMilliseconds(1000.0 / (_sampleRate / _bufferSize));

                _newSampleTimer = new System.Threading.Timer(NewSampleCallback, null, period, period);
            }
        }

        /// <summary>
        /// Iterates <see cref="_bufferSize"/> times and for each iteration combines all sines as per their corresponding <see cref="_amplitudes"/> with added noise.
        /// </summary>
        /// <param name="state"></param>
        /// <exception cref="ArgumentException">Occurs if the requested frequency is too high in relation to the sample rate.</exception>
        private void NewSampleCallback(object state)
        {
            Random r = new Random();

            for (int i = 0; i < _bufferSize; i++)
            {
                double data = 0;

                for (int j = 0; j < _frequencies.Length; j++)
                {
                    double noise = ((r.NextDouble() * _noiseMaximum * 2) - _noiseMaximum);

                    double samplePeriod = 1 / _sampleRate;
                    double periodsPerSecond = _frequencies[j];

                    if (periodsPerSecond > _sampleRate / 2)
                    {
                        throw new ArgumentException("Frequency must be less than half the sample rate");
                    }

                    double amplitude = j >= _amplitudes.Length ? _amplitudes[^1] : _amplitudes[j];

                    data += amplitude * Math.Sin(2 * Math.PI * periodsPerSecond * iteration * samplePeriod) + noise;
                }

                _dataSource.AddData(data);
                iteration ++;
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
        /// Allows frequencies, amplitudes and noise level to be manipulated while the generator is running.
        /// </summary>
        /// <param name="frequency">An array illustrating frequency of each individual sine that shall be combined. E.g,: 400, 5500, 650</param>
        /// <param name="amplitude">An array illustrating the amplitude of each individual sine that shall be combined. E.g,: 1.0, 0.6, 0.9</param>
        /// <param name="noiseMaximum">The max amplitude of the noise added over the signal.</param>
        public void SetGeneratorData(double[] frequency, double[] amplitude, double noiseMaximum = 0)
        {
            ValidateFrequencies(frequency);
            _amplitudes = amplitude;
            _frequencies = frequency;
            _noiseMaximum = noiseMaximum;
        }

        private void ValidateFrequencies(double[] frequencies)
        {
            foreach (double f in frequencies)
            {
                if (f > _sampleRate / 2)
                {
                    throw new ArgumentException("Frequency must be less than half the sample rate");
                }
            }
        }

        #region Disposable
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
