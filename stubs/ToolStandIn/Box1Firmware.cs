// Stand-in for the tool (README, "Stand-ins"): the firmware of the Box1 module (acceleration and temperature). Its stream
// packet is Box1Sensor.HandleStreaming's layout: the time, each enabled acceleration channel's buffer of 16-bit counts,
// the temperature compensation flag and the thermistor's counts. It leaves the factory with its accelerometers calibrated.
using Eldatix.Mitedor.BrameNia.Electronics.Box1;
using Eldatix.Mitedor.Common.Blob;

namespace ToolStandIn;

public class Box1Firmware : PeripheralFirmware
{
    public const uint TypeId = 156291;

    private const double ZeroGCounts = 32768;
    // Accelerometer 0 (x, y, z) is the low-g one, accelerometer 1 (x, y) the high-g one.
    private static readonly double[] CountsPerG = [1000, 1000, 1000, 100, 100];
    private static readonly int[] Axis = [0, 1, 2, 0, 1];
    private const double ToolAngleDegrees = 12;
    private const double CutVibrationHz = 420;
    // The holder's bending mode, which a change of the force on the tool tip sets ringing (the mode the cut's vibration
    // is at): its modal mass and damping ratio.
    private const double HolderModalMassKilograms = 8;
    private const double HolderDampingRatio = 0.03;

    private readonly ToolLoad load;
    private readonly Random noise = new();
    private Box1StartStreamParameters parameters = new();
    private long sampleIndex;
    private (double X, double Y)? lastApplied;
    private (double Time, double X, double Y) forceStep;

    public Box1Firmware(ushort address, string toolName, ToolLoad load) : base(address, TypeId, 48_000_000, toolName)
    {
        this.load = load;

        // The factory's accelerometer calibration (Box1Sensor.UpdateCalibrationValues' layout): per channel its zero-g
        // counts and m/s² per count, axes unrotated.
        const double g = 9.81;
        WriteFactoryBlob(new BlobContainer
        {
            Calibration =
            [
                new CalibrationSet
                {
                    CalibrationSensorTypeId = 0,
                    CalibrationTypeId = 0,
                    Calibration =
                    [
                        g / CountsPerG[0], 0, 0, 0,
                        0, g / CountsPerG[1], 0, 0,
                        0, 0, g / CountsPerG[2], 0,
                        ZeroGCounts, ZeroGCounts, ZeroGCounts,
                        g / CountsPerG[3], 0, 0,
                        0, g / CountsPerG[4], 0,
                        ZeroGCounts, ZeroGCounts,
                    ],
                },
            ],
        });
    }

    protected override bool TrySetStartStreamParameters(byte[] arguments)
    {
        try
        {
            parameters = Box1StartStreamParameters.Create(arguments);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    protected override void OnStreamStarted()
    {
        sampleIndex = 0;
        lastApplied = load.AppliedForce;
        forceStep = default;
    }

    public override IEnumerable<byte[]> TakeStreamPackets(double now)
    {
        var applied = load.AppliedForce;
        var channels = parameters.EnabledAccelerometerChannels.SelectMany(enabled => enabled)
            .Select((enabled, index) => (enabled, index)).Where(c => c.enabled).Select(c => c.index).ToArray();

        return TakeBufferedPackets(now, parameters.SampleRate, parameters.BufferSize, ref sampleIndex, (writer, times) =>
        {
            if (applied != lastApplied)
            {
                // The force on the tool tip jumps from the first sample the host has not had yet.
                var before = load.Force(times[0], lastApplied);
                var after = load.Force(times[0], applied);
                forceStep = (times[0], after.X - before.X, after.Y - before.Y);
                lastApplied = applied;
            }

            foreach (var channel in channels)
            {
                foreach (var time in times)
                {
                    writer.Write(ToCounts(ZeroGCounts + CountsPerG[channel] * Acceleration(Axis[channel], time, applied)));
                }
            }

            writer.Write((byte)0);
            writer.Write(ThermistorCounts(load.Temperature(times[^1], applied)));
        });
    }

    /// <summary>
    /// The acceleration (g) along an axis: gravity at the tool's angle (the angle the host reads from -X and -Y), the vibration of the cut,
    /// the ringing of the holder after the last jump of the force on the tool tip, and some noise.
    /// </summary>
    private double Acceleration(int axis, double seconds, (double X, double Y)? applied)
    {
        var angle = ToolAngleDegrees * Math.PI / 180;
        var gravity = axis switch { 0 => -Math.Cos(angle), 1 => -Math.Sin(angle), _ => 0 };
        var vibration = load.CutEngagement(seconds, applied) * (1.2 - 0.3 * axis) * Math.Sin(2 * Math.PI * CutVibrationHz * seconds + axis);

        return gravity + vibration + Ringing(axis, seconds - forceStep.Time) + 0.005 * Gaussian();
    }

    /// <summary>
    /// The step response of the holder's mode (g) along an axis, <paramref name="sinceStep"/> seconds after the force
    /// jumped: it starts at the jump over the modal mass, along the jump, and dies away.
    /// </summary>
    private double Ringing(int axis, double sinceStep)
    {
        var step = axis switch { 0 => forceStep.X, 1 => forceStep.Y, _ => 0 };
        if (sinceStep < 0 || step == 0)
        {
            return 0;
        }

        const double g = 9.81;
        var angularFrequency = 2 * Math.PI * CutVibrationHz;
        var dampedAngularFrequency = angularFrequency * Math.Sqrt(1 - HolderDampingRatio * HolderDampingRatio);

        return step / HolderModalMassKilograms / g * Math.Exp(-HolderDampingRatio * angularFrequency * sinceStep) * Math.Cos(dampedAngularFrequency * sinceStep);
    }

    private double Gaussian() => Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());

    private static ushort ToCounts(double counts) => (ushort)Math.Clamp(Math.Round(counts), 0, ushort.MaxValue);

    /// <summary>
    /// The 12-bit counts of the thermistor bridge (a 10 kΩ NTC, B = 3950 K, against 510 Ω) at a temperature (°C).
    /// </summary>
    private static ushort ThermistorCounts(double celsius)
    {
        var resistance = 10_000 * Math.Exp(3950 * (1 / (celsius + 273.15) - 1 / 298.15));
        return ToCounts(4095 / (resistance / 510 + 1));
    }
}
