// Stand-in for the tool (README, "Stand-ins"): the firmware of the Box3 module, the battery module at the root of the
// tool's network, which powers the peripherals and keeps their clocks. Its commands are ZeldaCommand's, in Box3Sensor's
// layouts; its stream is the battery's voltage, current, charge and temperature (Box3Sensor.HandleStreaming).
using System.Text;
using Eldatix.Mitedor.BrameNia.Electronics.Box3;
using Box3Command = Eldatix.Mitedor.BrameNia.Electronics.Zelda.ZeldaCommand;

namespace ToolStandIn;

public class Box3Firmware : ModuleFirmware
{
    public const uint TypeId = 157424;

    private const double CapacityAmpereHours = 2.6;
    private const double ChargeAtPowerOn = 0.86;

    private readonly ToolLoad load;
    private readonly ModuleFirmware[] children;
    private Box3StartStreamParameters parameters = new();
    private string bluetoothDeviceName;
    private bool isPower33VOn = true;
    private bool isPower5VOn = true;
    private long sampleIndex;

    public Box3Firmware(ushort address, string toolName, ToolLoad load, params ModuleFirmware[] children)
        : base(address, TypeId, 64_000_000, toolName)
    {
        this.load = load;
        this.children = children;
        bluetoothDeviceName = toolName;
    }

    public override IReadOnlyList<ModuleFirmware> Children => children;

    protected override byte[]? AnswerSpecific(byte command, byte[] arguments, double now)
    {
        using var values = new MemoryStream();
        using var writer = new BinaryWriter(values);
        switch ((Box3Command)command)
        {
            case Box3Command.SetPowerExternal33V when arguments.Length > 0:
                isPower33VOn = arguments[0] != 0;
                SwitchPeripheralPower();
                return Confirmation();
            case Box3Command.SetPowerExternal5V when arguments.Length > 0:
                isPower5VOn = arguments[0] != 0;
                SwitchPeripheralPower();
                return Confirmation();
            case Box3Command.SynchronizeClockPeripherals:
                // The peripherals run on the root's clock (ModuleFirmware's clock time).
                return Confirmation();
            case Box3Command.GetClockPeripherals:
                writer.Write(Address);
                writer.Write(Milliseconds(now));
                foreach (var child in children.Where(c => c.IsPowered))
                {
                    writer.Write(child.Address);
                    writer.Write(Milliseconds(now));
                }

                break;
            case Box3Command.GetConnectedDevices:
                foreach (var child in children.Where(c => c.IsPowered))
                {
                    writer.Write(child.Address);
                }

                break;
            case Box3Command.GetGuidFromPort when arguments.Length > 0:
                if (arguments[0] >= children.Length)
                {
                    return [1];
                }

                writer.Write((byte)0);
                writer.Write(children[arguments[0]].Guid.ToByteArray());
                writer.Write(arguments[0]);
                break;
            case Box3Command.GetBluetoothDeviceName:
                writer.Write(Encoding.UTF8.GetBytes(bluetoothDeviceName));
                writer.Write((byte)0);
                break;
            case Box3Command.SetBluetoothDeviceName:
                bluetoothDeviceName = Encoding.UTF8.GetString(arguments).TrimEnd('\0');
                return Confirmation();
            case Box3Command.GetLastVoltages:
                for (var i = 0; i < 100; i++)
                {
                    writer.Write(VoltageCounts(Math.Max(0, now - i)));
                }

                break;
            case Box3Command.GetTemperature:
                writer.Write(TemperatureCounts(now));
                break;
            default:
                return null;
        }

        writer.Flush();
        return values.ToArray();
    }

    /// <summary>
    /// Restarts the module: the tool then advertises the name the host wrote to it (its peripherals' tool name).
    /// </summary>
    public void Restart() => bluetoothDeviceName = children.OfType<PeripheralFirmware>().FirstOrDefault()?.ToolName ?? bluetoothDeviceName;

    private void SwitchPeripheralPower()
    {
        foreach (var child in children)
        {
            child.IsPowered = isPower33VOn && isPower5VOn;
            if (!child.IsPowered)
            {
                child.StopStream();
            }
        }
    }

    protected override bool TrySetStartStreamParameters(byte[] arguments)
    {
        try
        {
            parameters = Box3StartStreamParameters.Create(arguments);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    protected override void OnStreamStarted() => sampleIndex = 0;

    public override IEnumerable<byte[]> TakeStreamPackets(double now)
    {
        var sampleRate = parameters.SamplePeriodMilliseconds == 0 ? 0 : 1000d / parameters.SamplePeriodMilliseconds;

        return TakeBufferedPackets(now, sampleRate, parameters.BufferSize, ref sampleIndex, (writer, times) =>
        {
            foreach (var counts in new Func<double, ushort>[] { VoltageCounts, CurrentCounts, ChargeCounts, TemperatureCounts })
            {
                foreach (var time in times)
                {
                    writer.Write(counts(time));
                }
            }
        });
    }

    // The cell discharges at the current drawn: more while the tool cuts.
    private double Current(double seconds) => 0.060 + 0.040 * load.CutEngagement(seconds, load.AppliedForce);

    private double Charge(double seconds) => Math.Max(0, ChargeAtPowerOn - 0.070 * seconds / 3600 / CapacityAmpereHours);

    // Counts in Box3Sensor's units: 4.88 mV, 0.625 mA, 0.9 % and 1/8 °C.
    private ushort VoltageCounts(double seconds) => (ushort)Math.Round((3.55 + 0.6 * Charge(seconds) - 0.05 * Current(seconds)) / 0.00488);

    private ushort CurrentCounts(double seconds) => (ushort)Math.Round(Current(seconds) / 0.000625);

    private ushort ChargeCounts(double seconds) => (ushort)Math.Round(Charge(seconds) * 100 / 0.9);

    private ushort TemperatureCounts(double seconds) => (ushort)Math.Round((load.Temperature(seconds, load.AppliedForce) - 1.5) * 8);
}
