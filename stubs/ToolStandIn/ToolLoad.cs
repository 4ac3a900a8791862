// Stand-in for the tool (README, "Stand-ins"): what acts on the tool, by time. While the force file names a force the
// tool stands in a calibration rig and carries that force (newtons along X, then Y; one number is X alone); without
// the file the tool cuts: every 20 s a cut of 8 s loads it and makes it vibrate and warm up.
using System.Globalization;

namespace ToolStandIn;

public class ToolLoad
{
    private const double CutPeriodSeconds = 20;
    private const double CutStartSeconds = 4;
    private const double CutLengthSeconds = 8;
    private const double CutRampSeconds = 0.5;

    private readonly string? forceFilePath;
    private readonly object sync = new();
    private DateTime lastRead = DateTime.MinValue;
    private (double X, double Y)? appliedForce;

    public ToolLoad(string? forceFilePath)
    {
        this.forceFilePath = string.IsNullOrWhiteSpace(forceFilePath) ? null : forceFilePath;
    }

    /// <summary>
    /// The force that the file names (read again at most five times a second), or null when no file names one.
    /// </summary>
    public (double X, double Y)? AppliedForce
    {
        get
        {
            lock (sync)
            {
                if (forceFilePath is not null && DateTime.UtcNow - lastRead > TimeSpan.FromMilliseconds(200))
                {
                    lastRead = DateTime.UtcNow;
                    appliedForce = ReadForceFile(forceFilePath);
                }

                return appliedForce;
            }
        }
    }

    private static (double X, double Y)? ReadForceFile(string path)
    {
        try
        {
            var values = File.ReadAllText(path)
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(text => double.Parse(text, CultureInfo.InvariantCulture))
                .ToArray();

            return values.Length == 0 ? null : (values[0], values.Length > 1 ? values[1] : 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// How far the tool is into a cut at <paramref name="seconds"/> after power-on: 0 out of cut (or in the rig), 1 in
    /// full cut, ramping in and out over half a second.
    /// </summary>
    public double CutEngagement(double seconds, (double X, double Y)? appliedForce)
    {
        if (appliedForce is not null)
        {
            return 0;
        }

        var inCycle = seconds % CutPeriodSeconds - CutStartSeconds;
        if (inCycle <= 0 || inCycle >= CutLengthSeconds)
        {
            return 0;
        }

        return Math.Min(1, Math.Min(inCycle, CutLengthSeconds - inCycle) / CutRampSeconds);
    }

    /// <summary>
    /// The force on the tool tip (N): the applied force, or the cutting force with the ripple of the insert's teeth.
    /// </summary>
    public (double X, double Y) Force(double seconds, (double X, double Y)? appliedForce)
    {
        if (appliedForce is { } force)
        {
            return force;
        }

        var engagement = CutEngagement(seconds, appliedForce);
        var ripple = 1 + 0.08 * Math.Sin(2 * Math.PI * 3 * seconds);

        return (900 * engagement * ripple, 450 * engagement * ripple);
    }

    /// <summary>
    /// The temperature of the electronics (°C): the workshop's slow swing, and the heat of the cuts.
    /// </summary>
    public double Temperature(double seconds, (double X, double Y)? appliedForce)
    {
        var inCycle = seconds % CutPeriodSeconds - CutStartSeconds;
        var cutHeat = appliedForce is not null || inCycle <= 0 ? 0
            : inCycle < CutLengthSeconds ? inCycle / CutLengthSeconds
            : Math.Exp(-(inCycle - CutLengthSeconds) / 4);

        return 27 + 3 * Math.Sin(2 * Math.PI * seconds / 600) + 4 * cutHeat;
    }
}
