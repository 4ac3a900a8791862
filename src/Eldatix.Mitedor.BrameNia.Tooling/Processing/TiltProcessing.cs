/*
 * Turns accelerometer axes into pitch and roll angles. Each axis first passes through a
 * MovingAverage unit. The three averaged axes then feed both a PitchAngle unit and a RollAngle
 * unit, which are exposed as outputs. All five units are registered with the base class for naming
 * and for disposal in reverse order.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class TiltProcessing : SensorProcessing
    {
        public ISingleDataSource<double> OutputPitchAngle { get; }
        public ISingleDataSource<double> OutputRollAngle { get; }

        public TiltProcessing(IAccelerometerSource input) : base(input)
        {
            // The window is eight buffers long and the last argument is one buffer. For example, a
            // buffer size of 16 gives 128 and 16.
            var xMovingAveraged = new MovingAverage(input.X, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("xMovingAverage", xMovingAveraged);

            var yMovingAveraged = new MovingAverage(input.Y, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("yMovingAverage", yMovingAveraged);

            var zMovingAveraged = new MovingAverage(input.Z, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("zMovingAverage", zMovingAveraged);

            // The axes are passed in the order Z, X, Y, and both angle units share the same
            // averaged sources.
            var pitchAngle = new PitchAngle(zMovingAveraged, xMovingAveraged, yMovingAveraged, true);
            AddProcessingUnit("pitchAngle", pitchAngle);

            OutputPitchAngle = pitchAngle;

            // Only the roll unit gets a zeroMinimumAngle, set to 0.1.
            var rollAngle = new RollAngle(zMovingAveraged, xMovingAveraged, yMovingAveraged, zeroMinimumAngle: 0.1, true);
            AddProcessingUnit("rollAngle", rollAngle);

            OutputRollAngle = rollAngle;
        }
    }
}
