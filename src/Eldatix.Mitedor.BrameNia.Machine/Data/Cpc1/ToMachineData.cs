/*
 * Decodes one raw memory image into named signal values following the signal layout of a machine
 * configuration. Create reads each configured signal as a 32-bit integer at its byte offset and
 * passes it through EnsureEndianness with a flag that is true only for a little-endian
 * configuration. Results go into six lists, each in the order its configuration collection yields
 * them, and multiplicator and auxiliary signals also get a scaled double. The private constructor
 * leaves Create as the only way to build an instance.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class ToMachineData
{
    private ToMachineData()
    {
    }
    /// <summary>
    /// Set by the field initializer when Create constructs the instance, before any signal is
    /// decoded.
    /// </summary>
    public readonly DateTime Timestamp = Common.PreciseDateTime.UtcNow;
    /// <summary>
    /// Each list is filled once by Create; the property has no setter, but the list itself stays
    /// mutable.
    /// </summary>
    public List<ToMachineAck> Acknowledgements { get; } = [];

    public List<ToMachineAckAction> AcknowledgedActionRequests { get; } = [];

    public List<ToMachineAction> ActionRequests { get; } = [];

    public List<ToMachineFeedMultiplicator> FeedMultiplicators { get; } = [];

    public List<ToMachineSpeedMultiplicator> SpeedMultiplicators { get; } = [];

    public List<ToMachineAux> Auxiliaries { get; } = [];

    /// <summary>
    /// Throws ArgumentNullException for a null buffer or configuration. An offset that leaves fewer
    /// than four bytes in data makes BitConverter.ToInt32 throw ArgumentException or
    /// ArgumentOutOfRangeException, so the buffer must cover every configured offset plus four
    /// bytes.
    /// </summary>
    public static ToMachineData Create(byte[] data, IMachineConfiguration machineConfiguration)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (machineConfiguration == null)
        {
            throw new ArgumentNullException(nameof(machineConfiguration));
        }

        // A missing MachineData section gives null, which does not equal LittleEndian, so
        // swapByteOrder is false just as for any other byte order.
        bool swapByteOrder = machineConfiguration.MachineData?.ByteOrder == PlcCommunicationByteOrder.LittleEndian;

        // Communication with the machine is from the perspective of the machine,
        // but our semantic layer has been designed from the perspective of the user.
        // Thus, protocol configuration to/from machine corresponds
        // to data from/to machine in the interface classes.
        var result = new ToMachineData();
        // From-machine acknowledged-action configurations supply only the acknowledgement word,
        // read at AckMemoryOffset.
        foreach (var signalConfiguration in machineConfiguration.SignalLayout.FromMachineAcknowledgedActionConfigurations)
        {
            result.Acknowledgements.Add(new ToMachineAck
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                AckValue = BitConverter.ToInt32(data, signalConfiguration.AckMemoryOffset).EnsureEndianness(swapByteOrder)
            });
        }

        // Acknowledged and plain action signals each read two separate words: type at
        // TypeMemoryOffset, value at ValueMemoryOffset.
        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineAcknowledgedActionConfigurations)
        {
            result.AcknowledgedActionRequests.Add(new ToMachineAckAction
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                ActionType = BitConverter.ToInt32(data, signalConfiguration.TypeMemoryOffset).EnsureEndianness(swapByteOrder),
                ActionValue = BitConverter.ToInt32(data, signalConfiguration.ValueMemoryOffset).EnsureEndianness(swapByteOrder)
            });
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineActionConfigurations)
        {
            result.ActionRequests.Add(new ToMachineAction
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                ActionType = BitConverter.ToInt32(data, signalConfiguration.TypeMemoryOffset).EnsureEndianness(swapByteOrder),
                ActionValue = BitConverter.ToInt32(data, signalConfiguration.ValueMemoryOffset).EnsureEndianness(swapByteOrder)
            });
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineFeedMultiplicatorConfigurations)
        {
            var toMachineFeedMultiplicator = new ToMachineFeedMultiplicator
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder)
            };
            // The cast to double avoids integer division: raw 1500 with ScaleFactor 1000 gives
            // 1.5, not 1. A ScaleFactor of zero yields infinity or NaN rather than an exception.
            toMachineFeedMultiplicator.Value = ((double)toMachineFeedMultiplicator.RawValue) / signalConfiguration.ScaleFactor;
            result.FeedMultiplicators.Add(toMachineFeedMultiplicator);
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineSpeedMultiplicatorConfigurations)
        {
            var toMachineSpeedMultiplicator = new ToMachineSpeedMultiplicator
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder)
            };
            // Same scaling: raw -250 with ScaleFactor 100 gives -2.5.
            toMachineSpeedMultiplicator.Value = ((double)toMachineSpeedMultiplicator.RawValue) / signalConfiguration.ScaleFactor;
            result.SpeedMultiplicators.Add(toMachineSpeedMultiplicator);
        }

        foreach (var signalConfiguration in machineConfiguration.SignalLayout.ToMachineAuxConfigurations)
        {
            var toMachineAux = new ToMachineAux
            {
                Index = signalConfiguration.Index,
                Name = signalConfiguration.Name,
                RawValue = BitConverter.ToInt32(data, signalConfiguration.MemoryOffset).EnsureEndianness(swapByteOrder)
            };
            // Auxiliaries follow the same raw-divided-by-ScaleFactor rule.
            toMachineAux.Value = ((double)toMachineAux.RawValue) / signalConfiguration.ScaleFactor;
            result.Auxiliaries.Add(toMachineAux);
        }
        return result;
    }
}
