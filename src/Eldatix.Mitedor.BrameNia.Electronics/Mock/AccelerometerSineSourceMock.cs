using System;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Generators;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.Electronics.Mock
{
    public class AccelerometerSineSourceMock : IAccelerometerSource
    {
        public AccelerometerSineSourceMock(double sampleRate, int bufferSize)
        {
            SampleRate = sampleRate;
            BufferSize = bufferSize;
            _x = new SineWithNoise(sampleRate, bufferSize);
            _y = new SineWithNoise(sampleRate, bufferSize);
            _z = new SineWithNoise(sampleRate, bufferSize);
        }


        /// <summary>
        /// Gets a sample generator for X acceleration.
        /// </summary>
        public ISingleDataSource<double> X => _x;

        /// <summary>
        /// Gets a sample generator for Y acceleration.
        /// </summary>
        public ISingleDataSource<double> Y => _y;

        /// <summary>
        /// Gets a sample generator for Z acceleration.
        /// </summary>
        public ISingleDataSource<double> Z => _z;

        /// <inheritdoc cref="IBufferSampling"/>
        public double SampleRate { get; private set; }

        /// <inheritdoc cref="IBufferSampling"/>
        public int BufferSize { get; private set; }

        /// <summary>
        /// Starts the sinus measurement on the X signal.
        /// </summary>
        /// <param name="frequency">An array of frequencies for the sine wave.</param>
        /// <param name="amplitude">An array of amplitudes for the sine wave.</param>
        /// <param name="noise">The amount of noise in data.</param>
        public void Start(double[] frequency, double[] amplitude, double noise = 0)
        {
            _x.Start(frequency, amplitude, noise);
        }

        /// <inheritdoc cref="ISensorSource"/>
        public void Stop()
        {
            _x.Stop();
            _y.Stop();
            _z.Stop();
        }

        /// <inheritdoc cref="IAccelerometerSource"/>
        public int[] NumberOfAccelerometerSensorChannels { get; } = [3];

        /// <inheritdoc cref="IAccelerometerSource"/>
        public ISingleDataSource<double> GetXFromSensorIndex(int index)
        {
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index),
                    $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }

            return X;
        }

        /// <inheritdoc cref="IAccelerometerSource"/>
        public ISingleDataSource<double> GetYFromSensorIndex(int index)
        {
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index),
                    $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }

            return Y;
        }

        /// <inheritdoc cref="IAccelerometerSource"/>
        public ISingleDataSource<double> GetZFromSensorIndex(int index)
        {
            if (index < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index),
                    $"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
            }

            return Z;
        }

        private readonly SineWithNoise _x;
        private readonly SineWithNoise _y;
        private readonly SineWithNoise _z;
    }
}
