/*
 * Builds an in-cut certainty signal from accelerometer vibration. The X and Y streams are buffered
 * and each is reduced by Rms. The two results are joined by Vector2Length, and the total is scaled
 * by DivideConstant against a configured maximum. Each unit is registered by name and takes the
 * previous unit as its input, and the last unit becomes OutputInCutCertainty.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class InCutCertaintyAccelerometer : InCutCertaintySource
    {
        private const int kDefaultBufferMultiplier = 3;

        public InCutCertaintyAccelerometer(IAccelerometerSource input, double inCutCertaintyAccelerometerMaximum, double weight, int bufferMultiplier = kDefaultBufferMultiplier)
            : base(input)
        {
            Weight = weight;

            // Both buffers are sized from the input's BufferSize. With BufferSize 100 and the
            // default multiplier of 3, the arguments are 300 and 100. The Z axis is never read.
            var xBuffer = new CollectBuffer<double>(input.X, bufferMultiplier * input.BufferSize, input.BufferSize);
            AddProcessingUnit("xBuffer", xBuffer);

            var yBuffer = new CollectBuffer<double>(input.Y, bufferMultiplier * input.BufferSize, input.BufferSize);
            AddProcessingUnit("yBuffer", yBuffer);

            var xRms = new Rms(xBuffer);
            AddProcessingUnit("xRms", xRms);

            var yRms = new Rms(yBuffer);
            AddProcessingUnit("yRms", yRms);

            var totalRms = new Vector2Length(xRms, yRms);
            AddProcessingUnit("totalRms", totalRms);

            // The maximum is used as given, with no clamping or null fallback.
            var inCutAccelerometer = new DivideConstant(totalRms, inCutCertaintyAccelerometerMaximum);
            AddProcessingUnit("inCutAccelerometer", inCutAccelerometer);

            OutputInCutCertainty = inCutAccelerometer;
        }
    }
}
