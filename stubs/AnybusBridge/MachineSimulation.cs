// Stands in for the machine (its PLC) on the fieldbus behind the Anybus bridge stand-in: it fills the read area of the
// machine configuration with values it computes over time (header, actual feed, axis positions, spindle speeds, loads,
// the acknowledgements of the host's actions, its tool changes and pings) and reports what the host writes into the write area.
using System.Diagnostics;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common.Extensions;

namespace AnybusBridge;

public sealed class MachineSimulation(MachineConfiguration configuration, TextWriter output)
{
    private readonly bool isLittleEndian = configuration.MachineData.ByteOrder == PlcCommunicationByteOrder.LittleEndian;
    private readonly Stopwatch clock = new();
    private readonly Dictionary<string, string> written = new();
    private readonly Dictionary<int, int> acknowledgements = new();
    private readonly Dictionary<int, double> feedOverrides = new(), speedOverrides = new();
    // The machine's acknowledged action (a ping, action type 1): requested, acknowledged by the host, reset, acknowledgement reset.
    private const int ActionPeriod = 20;
    private bool isPingRequested;
    private double nextPing = ActionPeriod / 4;

    public int ReadAreaSize => configuration.GetReadAreaSize();

    public int WriteAreaSize => configuration.GetWriteAreaSize();

    public override string ToString()
        => $"manufacturer {configuration.MachineData.ManufacturerId}, machine {configuration.MachineData.MachineId}, read area {ReadAreaSize} bytes, write area {WriteAreaSize} bytes";

    /// <summary>The machine runs from the moment the PLC exchanges process data.</summary>
    public void Start() => clock.Start();

    public byte[] ReadArea(int size)
    {
        var area = new byte[size];
        double t = clock.Elapsed.TotalSeconds;
        var version = Version.TryParse(configuration.MachineData.InterfaceVersion, out var v) ? v : new Version(1, 0);
        area[0] = (byte)version.Major;
        area[1] = (byte)Math.Max(0, version.Minor);
        Put(area, 2, configuration.MachineData.ManufacturerId.EnsureEndianness(false));
        Put(area, 4, configuration.MachineData.MachineId.EnsureEndianness(false));

        var layout = configuration.SignalLayout;
        foreach (var ack in layout.ToMachineAcknowledgedActionConfigurations)
        {
            lock (acknowledgements)
            {
                Put(area, ack.AckMemoryOffset, acknowledgements.GetValueOrDefault(ack.Index).EnsureEndianness(isLittleEndian));
            }
        }

        // Feed in mm/min around a programmed 800, raised by the host's feed override (in %).
        foreach (var feed in layout.FromMachineActualFeedConfigurations)
        {
            double value = (800 + 200 * Math.Sin(2 * Math.PI * t / 20)) * (1 + Override(feedOverrides, feed.Index) / 100);
            Put(area, feed.MemoryOffset, Raw(value, feed));
        }

        // Linear axes travel back and forth, the spindle turns at a speed that rises and falls.
        foreach (var axis in layout.FromMachineActualPositionOrSpeedConfigurations)
        {
            double speed = (1500 + 500 * Math.Sin(2 * Math.PI * t / 40)) * (1 + Override(speedOverrides, axis.Index) / 100);
            bool isSpeed = axis.OutputMode == PositionOrSpeedOutputMode.Speed;
            double value = isSpeed ? speed
                : axis.Type == AxisType.Rotary ? (1500 * t * 6) % 360
                : 100 + 80 * Math.Sin(2 * Math.PI * t / 30 + axis.Index);
            Put(area, axis.MemoryOffset, Raw(value, isSpeed ? axis.Speed : axis.Position));
        }

        // Every 20 s the machine changes its tool and reports the new one for half a second on its first action channel.
        foreach (var action in layout.FromMachineActionConfigurations.Take(1))
        {
            bool isReporting = t % ActionPeriod is > ActionPeriod / 2 and < ActionPeriod / 2 + 0.5;
            Put(area, action.TypeMemoryOffset, (isReporting ? PredefinedActions.ActiveToolId : 0).EnsureEndianness(isLittleEndian));
            Put(area, action.ValueMemoryOffset, (isReporting ? 1 + (int)(t / ActionPeriod) % 12 : 0).EnsureEndianness(isLittleEndian));
        }

        // And it pings the host on its first acknowledged action channel, until the host acknowledges.
        foreach (var action in layout.FromMachineAcknowledgedActionConfigurations.Take(1))
        {
            lock (acknowledgements)
            {
                if (clock.IsRunning && !isPingRequested && t >= nextPing)
                {
                    (isPingRequested, nextPing) = (true, double.MaxValue);
                    output.WriteLine($"Machine pings the host on its acknowledged action channel {action.Index}.");
                }
                Put(area, action.TypeMemoryOffset, (isPingRequested ? PredefinedActions.Ping : 0).EnsureEndianness(isLittleEndian));
            }
        }

        // Load, power or torque of the motors in % around 40.
        foreach (var load in layout.FromMachineActualLPTConfigurations)
        {
            Put(area, load.MemoryOffset, Raw(40 + 25 * Math.Sin(2 * Math.PI * t / 15 + load.MotorIndex), load));
        }
        return area;
    }

    private static double Override(Dictionary<int, double> overrides, int index)
    {
        lock (overrides)
        {
            return overrides.GetValueOrDefault(index);
        }
    }

    private int Raw(double value, ScalingConfiguration scaling)
        => ((int)Math.Round(scaling.ScalingGradient == 0 ? value : (value - scaling.ScalingIntercept) / scaling.ScalingGradient)).EnsureEndianness(isLittleEndian);

    private static void Put(byte[] area, int offset, int value) => Put(area, offset, BitConverter.GetBytes(value));

    private static void Put(byte[] area, int offset, uint value) => Put(area, offset, BitConverter.GetBytes(value));

    private static void Put(byte[] area, int offset, ushort value) => Put(area, offset, BitConverter.GetBytes(value));

    private static void Put(byte[] area, int offset, byte[] bytes)
    {
        if (offset >= 0 && offset + bytes.Length <= area.Length)
        {
            bytes.CopyTo(area, offset);
        }
    }

    /// <summary>The host wrote the write area: the machine acknowledges its actions, takes its overrides and reports each change.</summary>
    public void Written(byte[] area)
    {
        if (area.Length < WriteAreaSize)
        {
            return;
        }

        var data = ToMachineData.Create(area, configuration);
        lock (acknowledgements)
        {
            // An acknowledged action is acknowledged with its type, and its reset with 0.
            foreach (var action in data.AcknowledgedActionRequests)
            {
                acknowledgements[action.Index] = action.ActionType;
            }

            // The host's acknowledgement (or refusal) ends the ping; once it is reset the next ping follows a period later.
            foreach (var ack in data.Acknowledgements.Take(1))
            {
                if (isPingRequested && ack.AckValue != 0)
                {
                    isPingRequested = false;
                }
                else if (!isPingRequested && nextPing == double.MaxValue && ack.AckValue == 0)
                {
                    nextPing = clock.Elapsed.TotalSeconds + ActionPeriod;
                }
            }
        }
        lock (feedOverrides)
        {
            data.FeedMultiplicators.ForEach(feed => feedOverrides[feed.Index] = feed.Value);
        }
        lock (speedOverrides)
        {
            data.SpeedMultiplicators.ForEach(speed => speedOverrides[speed.Index] = speed.Value);
        }

        var signals = data.AcknowledgedActionRequests.Select(a => ($"acknowledged action channel {a.Index}", $"type {a.ActionType}, value {a.ActionValue}"))
            .Concat(data.ActionRequests.Select(a => ($"action channel {a.Index}", $"type {a.ActionType}, value {a.ActionValue}")))
            .Concat(data.Acknowledgements.Select(a => ($"acknowledgement of the machine's action channel {a.Index}", $"{a.AckValue}")))
            .Concat(data.FeedMultiplicators.Select(f => ($"feed override {f.Index}", $"{f.Value} % (raw {f.RawValue})")))
            .Concat(data.SpeedMultiplicators.Select(s => ($"speed override {s.Index}", $"{s.Value} % (raw {s.RawValue})")))
            .Concat(data.Auxiliaries.Select(a => ($"aux {a.Index}", $"{a.Value} (raw {a.RawValue})")));
        foreach (var (name, value) in signals)
        {
            if (!written.TryGetValue(name, out var last) || last != value)
            {
                written[name] = value;
                output.WriteLine($"Host wrote {name}: {value}.");
            }
        }
    }
}
