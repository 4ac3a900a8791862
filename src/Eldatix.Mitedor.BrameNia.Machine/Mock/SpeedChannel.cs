namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    /// <summary>
    /// A spindle of the mock machine: its speed and the speed override last written to it.
    /// </summary>
    internal class SpeedChannel(int index, double speed, double scalingGradient, double scalingIntercept, int memoryOffset)
    {
        public bool isIncreasing;

        public int Index { get; } = index;
        public double Speed { get; set; } = speed;
        public int SpeedOverrideRaw { get; set; }
        public int MemoryOffset { get; } = memoryOffset;

        // Inverse of the configured scaling: Value = RawValue * gradient + intercept.
        public int GetRawValue() => (int)System.Math.Round((Speed - scalingIntercept) / scalingGradient);
    }
}
