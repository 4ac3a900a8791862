/*
 * Estimates a tool's tilt angle from accelerometer X and Y and flags from Z whether that angle is
 * valid. Each axis is smoothed over eight buffers. X and Y are negated and turned into an angle,
 * which ToolLevel folds against a zero reference.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class ToolLevel : GenericDualInputSingleOutput<double, double, double>
    {
        public ToolLevel(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB) : base(inputA, inputB, false)
        {

        }

        protected override double Process()
        {
            // C# % keeps the dividend's sign, so the remainder lies between -360 and 360. For
            // example, 270 becomes -90, 540 becomes 180 and stays 180, and -90 is returned
            // unchanged.
            var angle = (InputA.Output - InputB.Output) % 360;

            if (angle > 180)
                angle -= 360;

            return angle;
        }
    }

    public class ToolLevelProcessing : SensorProcessing
    {
        [RecordingValue("ToolLevel", DataClassification.Processed, "0e50a373-2532-439d-9f1c-45f214fdbadc", UnitOfMeasurement = "°")]
        public ISingleDataSource<double> OutputAngle { get; }
        public ISingleDataSource<bool> OutputAngleValid { get;  }

        public ToolLevelProcessing(IAccelerometerSource input) : base(input)
        {
            // The window spans eight buffers and the second argument is one buffer; with a buffer
            // of 64 samples that is a 512-sample window.
            var xMovingAveraged = new MovingAverage(input.X, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("xMovingAverage", xMovingAveraged);

            var yMovingAveraged = new MovingAverage(input.Y, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("yMovingAverage", yMovingAveraged);

            var xMovingAverageNegative = new Negate(xMovingAveraged);
            AddProcessingUnit("xMovingAverageNegative", xMovingAverageNegative);

            var yMovingAverageNegative = new Negate(yMovingAveraged);
            AddProcessingUnit("yMovingAverageNegative", yMovingAverageNegative);

            var angle = new Angle(xMovingAverageNegative, yMovingAverageNegative, true);
            AddProcessingUnit("angle", angle);

            var toolLevel = new ToolLevel(angle, new Constant<double>(0));
            AddProcessingUnit("toolLevel", toolLevel);

            OutputAngle = toolLevel;

            var zMovingAveraged = new MovingAverage(input.Z, 8 * input.BufferSize, input.BufferSize);
            AddProcessingUnit("zMovingAverage", zMovingAveraged);

            // Compares the constant 6.68 with the absolute smoothed Z value, passing 0.59 and
            // false as further settings of the comparison.
            var angleValid = new Comparator(new Constant<double>(6.68), new Absolute(zMovingAveraged), 0.59, false);
            AddProcessingUnit("isAngleValid", angleValid);

            OutputAngleValid = angleValid;
        }
    }
}
