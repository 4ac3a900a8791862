using Eldatix.Mitedor.Common.Processing;

// Angle stands in the enclosing namespace Eldatix.Mitedor.BrameNia.Tooling, where the tool status check of the Blazor app finds it too.
namespace Eldatix.Mitedor.BrameNia.Tooling
{
    /// <summary>
    /// The direction of the 2D-vector (x, y) in degrees, counterclockwise from the x axis, from 0 up to 360.
    /// </summary>
    public class Angle : GenericDualInputSingleOutput<double, double, double>
    {
        public Angle(ISingleDataSource<double> inputX, ISingleDataSource<double> inputY, bool waitForBoth = false) : base(inputX, inputY, waitForBoth)
        { }

        protected override double Process()
        {
            var degrees = System.Math.Atan2(InputB.Output, InputA.Output) * 180 / System.Math.PI;
            return degrees < 0 ? degrees + 360 : degrees;
        }
    }
}

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// The pitch of an accelerometer from its gravity components: the angle in degrees of the x axis against the horizontal plane.
    /// </summary>
    public class PitchAngle : GenericTripleInputSingleOutput<double, double, double, double>
    {
        public PitchAngle(ISingleDataSource<double> inputZ, ISingleDataSource<double> inputX, ISingleDataSource<double> inputY, bool waitForAll = true)
            : base(inputZ, inputX, inputY, waitForAll)
        { }

        protected override double Process()
        {
            double z = InputA.Output, x = InputB.Output, y = InputC.Output;
            return System.Math.Atan2(x, System.Math.Sqrt(y * y + z * z)) * 180 / System.Math.PI;
        }
    }

    /// <summary>
    /// The roll of an accelerometer from its gravity components: the angle in degrees of the y axis around the x axis;
    /// angles smaller than the zero minimum angle give 0.
    /// </summary>
    public class RollAngle : GenericTripleInputSingleOutput<double, double, double, double>
    {
        public double ZeroMinimumAngle { get; set; }

        public RollAngle(ISingleDataSource<double> inputZ, ISingleDataSource<double> inputX, ISingleDataSource<double> inputY, double zeroMinimumAngle = 0, bool waitForAll = true)
            : base(inputZ, inputX, inputY, waitForAll)
        {
            ZeroMinimumAngle = zeroMinimumAngle;
        }

        protected override double Process()
        {
            var degrees = System.Math.Atan2(InputC.Output, InputA.Output) * 180 / System.Math.PI;
            return System.Math.Abs(degrees) < ZeroMinimumAngle ? 0 : degrees;
        }
    }
}
