/*
 * Decodes one raw buffer received from the machine into a timestamped snapshot. The header is read
 * at fixed offsets, then each signal group in the configured layout is read at its own memory
 * offsets, with 32-bit values byte-ordered by the configured setting and analog values scaled
 * linearly. The axis mode bitmask is passed by reference, so a set-axis-output-modes action found
 * in one buffer decides position or speed decoding for this buffer and later ones.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class FromMachineData
{
    /// <summary>
    /// Action type whose value is taken as the axis output-mode bitmask.
    /// </summary>
    private const int SetAxisOutputModesActionType = 17;

    private FromMachineData(DateTime timestamp)
    {
        Timestamp = timestamp;
    }

    public DateTime Timestamp { get; }

    public byte InterfaceVersionMajor { get; private set; }

    public byte InterfaceVersionMinor { get; private set; }

    public ushort ManufacturerId { get; private set; }

    public uint MachineId { get; private set; }

    public List<FromMachineAck> Acknowledgements { get; } = [];

    public List<FromMachineAckAction> AcknowledgedActionRequests { get; } = [];

    public List<FromMachineAction> ActionRequests { get; } = [];

    public List<FromMachineActualFeed> ActualFeedRates { get; } = [];

    public List<FromMachineActualPositionOrSpeed> ActualPositionsOrSpeeds { get; } = [];

    public List<FromMachineActualLPT> ActualLoadPowerTorques { get; } = [];

    /// <summary>
    /// data must hold the 8 header bytes and four bytes at every configured offset, or BitConverter
    /// throws. axisModeValue is both read and possibly overwritten, so callers keep it between
    /// calls. Each list follows the order of its configuration collection.
    /// </summary>
    public static FromMachineData Create(DateTime timestamp, byte[] data, IMachineConfiguration machineConfiguration, ref int? axisModeValue)
    {
        if (Log.CheckLogLevel(LogLevel.Trace))
            Log.Write(LogLevel.Trace, "FromMachineData.Create(): {0}", axisModeValue);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(machineConfiguration);

        // Only an explicit LittleEndian setting turns swapping on; a missing MachineData or any
        // other byte order leaves it off.
        var swapByteOrder = machineConfiguration.MachineData?.ByteOrder == PlcCommunicationByteOrder.LittleEndian;

        // Bytes 0 and 1 are the version, 2 to 3 the manufacturer and 4 to 7 the machine id; the
        // two multi-byte fields get false rather than swapByteOrder, so the configured byte order
        // does not affect them.
        var result = new FromMachineData(timestamp)
        {
            InterfaceVersionMajor = data[0],
            InterfaceVersionMinor = data[1],
            ManufacturerId = BitConverter.ToUInt16(data, 2).EnsureEndianness(false),
            MachineId = BitConverter.ToUInt32(data, 4).EnsureEndianness(false)
        };

        // Acknowledgement values come from the to-machine acknowledged-action configurations, each
        // read at its AckMemoryOffset.
        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineAcknowledgedActionConfigurations)
        {
            result.Acknowledgements.Add(new FromMachineAck
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                AckValue = BitConverter.ToInt32(data, signalConfiguration.AckMemoryOffset).EnsureEndianness(swapByteOrder)
            });
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineAcknowledgedActionConfigurations)
        {
            result.AcknowledgedActionRequests.Add(new FromMachineAckAction
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                ActionType = BitConverter.ToInt32(data, signalConfiguration.TypeMemoryOffset).EnsureEndianness(swapByteOrder),
                ActionValue = BitConverter.ToInt32(data, signalConfiguration.ValueMemoryOffset).EnsureEndianness(swapByteOrder)
            });
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineActionConfigurations)
        {
            var fromMachineAction = new FromMachineAction
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                ActionType = BitConverter.ToInt32(data, signalConfiguration.TypeMemoryOffset).EnsureEndianness(swapByteOrder),
                ActionValue = BitConverter.ToInt32(data, signalConfiguration.ValueMemoryOffset).EnsureEndianness(swapByteOrder)
            };
            // Every matching action overwrites axisModeValue, so the last one in layout order
            // wins; because this loop runs before the axis loop, the new mask already applies to
            // this buffer's axes.
            if (fromMachineAction.ActionType == SetAxisOutputModesActionType)
            {
                axisModeValue = fromMachineAction.ActionValue;
            }
            result.ActionRequests.Add(fromMachineAction);
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineActualFeedConfigurations)
        {
            var fromMachineActualFeed = new FromMachineActualFeed
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder),
            };
            // Linear scaling, e.g. raw 1500 with gradient 0.1 and intercept 2 gives 152.
            fromMachineActualFeed.Value = (fromMachineActualFeed.RawValue * signalConfiguration.ScalingGradient) + signalConfiguration.ScalingIntercept;
            result.ActualFeedRates.Add(fromMachineActualFeed);
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations)
        {
            PositionOrSpeedOutputMode? mode = null;
            if (axisModeValue.HasValue)
            {
                // Index is 1-based, so axis 1 tests bit 0. With mask 5 (binary 101), axes 1 and 3
                // decode as Position and axis 2 as Speed.
                int bit = 1 << (signalConfiguration.Index - 1);
                if ((axisModeValue & bit) == 0)
                {
                    mode = PositionOrSpeedOutputMode.Speed;
                }
                else
                {
                    mode = PositionOrSpeedOutputMode.Position;
                }
            }

            // A fixed configured mode overrides the mask, so the mask only decides for axes
            // configured as Dual; a mask saying Speed on an axis configured as Position still
            // gives Position.
            if (mode != null && signalConfiguration.OutputMode != PositionOrSpeedOutputMode.Dual)
            {
                PositionOrSpeedOutputMode configuredMode = signalConfiguration.OutputMode;
                if (mode != configuredMode)
                {
                    mode = signalConfiguration.OutputMode;
                }
            }
            // Without a mask a Dual axis cannot be resolved, so a placeholder carrying only Index
            // and Value 0 is added and nothing is read for it; other axes fall back to their
            // configured mode.
            if (mode == null)
            {
                if (signalConfiguration.OutputMode == PositionOrSpeedOutputMode.Dual)
                {

                    result.ActualPositionsOrSpeeds.Add(new FromMachineActualPositionOrSpeed
                    {
                        Index = signalConfiguration.Index,
                        Value = 0
                    });
                    continue;
                }
                mode = signalConfiguration.OutputMode;
            }

            // mode is non-null by this point, so the Position fallback in the initializer is not
            // taken.
            var fromMachineActualPositionOrSpeed = new FromMachineActualPositionOrSpeed
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                AxisType = signalConfiguration.Type,
                OutputMode = mode ?? PositionOrSpeedOutputMode.Position,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder)
            };
            double scalingGradient = 0;
            double scalingIntercept = 0;
            // Position and Speed each have their own gradient and intercept in the axis
            // configuration.
            switch (fromMachineActualPositionOrSpeed.OutputMode)
            {
                case PositionOrSpeedOutputMode.Position:
                    scalingGradient = signalConfiguration.Position.ScalingGradient;
                    scalingIntercept = signalConfiguration.Position.ScalingIntercept;
                    break;
                case PositionOrSpeedOutputMode.Speed:
                    scalingGradient = signalConfiguration.Speed.ScalingGradient;
                    scalingIntercept = signalConfiguration.Speed.ScalingIntercept;
                    break;
                case PositionOrSpeedOutputMode.Dual:
                    if (Log.CheckLogLevel(LogLevel.Warning))
                        Log.Write(LogLevel.Warning, "Dual mode in Axis OutputMode, scaling will be wrong and the cat will leave a dead mouse in your bed!");
                    break;
            }
            fromMachineActualPositionOrSpeed.Value = (fromMachineActualPositionOrSpeed.RawValue * scalingGradient) + scalingIntercept;
            result.ActualPositionsOrSpeeds.Add(fromMachineActualPositionOrSpeed);
        }

        // Load, power or torque values use the configured output mode and a single scaling pair,
        // and carry the motor index from the configuration.
        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineActualLPTConfigurations)
        {
            var fromMachineActualLPT = new FromMachineActualLPT
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                MotorIndex = signalConfiguration.MotorIndex,
                OutputMode = signalConfiguration.OutputMode,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder)
            };
            fromMachineActualLPT.Value = (fromMachineActualLPT.RawValue * signalConfiguration.ScalingGradient) + signalConfiguration.ScalingIntercept;
            result.ActualLoadPowerTorques.Add(fromMachineActualLPT);
        }
        return result;
    }
}
