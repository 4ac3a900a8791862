using System;
using System.Runtime.CompilerServices;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Generators;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.Electronics.Mock
{
    public class AccelerometerFlatSourceMock : IAccelerometerSource
    {
        /// <summary>
        /// Gets a constant signal for all X acceleration sensor values.
        /// </summary>
        public ISingleDataSource<double> X => _x;

        /// <summary>
        /// Gets a constant signal for all Y acceleration sensor values.
        /// </summary>
        public ISingleDataSource<double> Y => _y;

        /// <summary>
        /// Gets a constant signal for all Z acceleration sensor values.
        /// </summary>
        public ISingleDataSource<double> Z => _z;
        /// <inheritdoc cref="IBufferSampling"/>
        public double SampleRate { get; private set; }

        /// <inheritdoc cref="IBufferSampling"/>
        public int BufferSize { get; private set; }

        /// <summary>
        /// Starts the constant signal for all X Y and Z measurements.
        /// </summary>
        /// <param name="sampleRate">The sample rate in Hertz.</param>
        /// <param name="bufferSize">The size of the buffer.</param>
        /// <param name="noise">The amount of noise added to the signal (peak to peak).</param>
        public void Start(double sampleRate, int bufferSize, double noise = 0.1)
        {
            SampleRate = sampleRate;
            BufferSize = bufferSize;
            _x.Start(sampleRate, 0, noise, bufferSize);
            _y.Start(sampleRate, 9.82, noise, bufferSize);
            _z.Start(sampleRate, 0, noise, bufferSize);
        }

        /// <summary>
        /// Starts the constant signal for all X Y and Z measurements.
        /// </summary>
        /// <param name="sampleRate">The sample rate in Hertz.</param>
        /// <param name="bufferSize">The size of the buffer.</param>
        /// <param name="xCenter">The center value of the x-signal.</param>
        /// <param name="yCenter">The center value of the y-signal.</param>
        /// <param name="zCenter">The center value of the z-signal.</param>
        /// <param name="noise">The amount of noise added to the signal (peak to peak).</param>
        public void Start(double sampleRate, int bufferSize, double xCenter, double yCenter, double zCenter, double noise = 0.1)
        {
            SampleRate = sampleRate;
            BufferSize = bufferSize;
            _x.Start(sampleRate, xCenter, noise, bufferSize);
            _y.Start(sampleRate, yCenter, noise, bufferSize);
            _z.Start(sampleRate, zCenter, noise, bufferSize);
        }

        /// <inheritdoc cref="ISensorSource" />
        public void Stop()
        {
            _x.Stop();
            _y.Stop();
            _z.Stop();
        }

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

        /// <inheritdoc cref="IAccelerometerSource"/>
        public int[] NumberOfAccelerometerSensorChannels { get; } = [3];
        private readonly FlatWithNoise _x = new FlatWithNoise();
        private readonly FlatWithNoise _y = new FlatWithNoise();
        private readonly FlatWithNoise _z = new FlatWithNoise();
    }
}
