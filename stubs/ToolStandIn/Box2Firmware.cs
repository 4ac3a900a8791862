// Stand-in for the tool (README, "Stand-ins"): the firmware of the Box2 module (strain, an AD7730 on two bridges). It
// converts the channels in turn, SamplesChannel samples each, and sends them in Box2Sensor.HandleStreaming's layout:
// the time, the channel, a buffer of 24-bit (or 16-bit) counts and an error word. Each bridge carries mostly one force
// axis and a little of the other, with the noise of a real gauge.
using Eldatix.Mitedor.BrameNia.Electronics.Box2;

namespace ToolStandIn;

public class Box2Firmware : PeripheralFirmware
{
    public const uint TypeId = 160785;

    private const double MidScale = 1 << 23;
    // Counts (24-bit) per newton of force along X and Y, per channel.
    private static readonly (double X, double Y)[] Sensitivity = [(400, 12), (11, 380)];
    private const double NoiseCounts = 40;

    private readonly ToolLoad load;
    private readonly Random noise = new();
    private Box2StartStreamParameters parameters = new();
    private long sampleIndex;
    private int channel;
    private long channelSamples;

    public Box2Firmware(ushort address, string toolName, ToolLoad load) : base(address, TypeId, 48_000_000, toolName)
    {
        this.load = load;
    }

    protected override bool TrySetStartStreamParameters(byte[] arguments)
    {
        try
        {
            parameters = Box2StartStreamParameters.Create(arguments);
            return true;
        }
        catch (Exception exception) when (exception is EndOfStreamException or ArgumentException)
        {
            return false;
        }
    }

    protected override void OnStreamStarted()
    {
        sampleIndex = 0;
        channel = 0;
        channelSamples = 0;
    }

    public override IEnumerable<byte[]> TakeStreamPackets(double now)
    {
        var applied = load.AppliedForce;
        var is24Bit = parameters.StrainGaugeModeRegister.WL;

        return TakeBufferedPackets(now, parameters.StrainGaugeFilterRegister.GetSampleRate(), parameters.BufferSize, ref sampleIndex, (writer, times) =>
        {
            writer.Write((byte)channel);
            foreach (var time in times)
            {
                var counts = Math.Clamp(Math.Round(Strain(channel, time, applied)), 0, (1 << 24) - 1);
                if (is24Bit)
                {
                    var value = (uint)counts;
                    writer.Write((byte)value);
                    writer.Write((byte)(value >> 8));
                    writer.Write((byte)(value >> 16));
                }
                else
                {
                    writer.Write((ushort)((uint)counts >> 8));
                }
            }

            writer.Write((ushort)0);

            channelSamples += times.Length;
            if (channelSamples >= Math.Max(parameters.SamplesChannel[channel], 1))
            {
                channel = 1 - channel;
                channelSamples = 0;
            }
        });
    }

    /// <summary>
    /// A bridge's 24-bit counts: mid-scale, the force on the tool, and noise.
    /// </summary>
    private double Strain(int bridge, double seconds, (double X, double Y)? applied)
    {
        var force = load.Force(seconds, applied);
        var gaussian = Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());

        return MidScale + Sensitivity[bridge].X * force.X + Sensitivity[bridge].Y * force.Y + NoiseCounts * gaussian;
    }
}
