namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    /// <summary>
    /// A linear axis of the mock machine moving back and forth between two positions.
    /// </summary>
    internal class PositionChannel(int memoryOffset, double position, double positionMinimum, double positionMaximum, double direction, double scalingGradient, double scalingIntercept)
    {
        public int MemoryOffset { get; } = memoryOffset;
        public double Position { get; set; } = position;
        public double PositionMinimum { get; } = positionMinimum;
        public double PositionMaximum { get; } = positionMaximum;
        public double Direction { get; set; } = direction;

        // Inverse of the configured scaling: Value = RawValue * gradient + intercept.
        public int GetRawValue() => (int)System.Math.Round((Position - scalingIntercept) / scalingGradient);
    }
}
