/*
 * Connects a machine controller to a byte-level data bridge. It keeps one output buffer laid out
 * by the signal configuration and sends a full copy of it whenever a value changes. It also
 * decodes each incoming bridge packet into a bounded queue that a background loop drains. Incoming
 * acknowledgements and action requests are routed to per-index action channels, which write back
 * into the output buffer through the Write...Area callbacks. Every buffer write goes through
 * WriteToOutputPacket under outputPacketLock, and each send copies the buffer under that lock and
 * writes the copy outside it.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Nito.AsyncEx;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class Machine : IMachine
{
    private Task? _handleTask;

    /// <summary>
    /// Start values encoded into the buffer at construction; with 0, each channel's start word is
    /// just its rounded ScaleOffset.
    /// </summary>
    private const double DefaultFeedOverride = 0;
    private const double DefaultSpindleSpeedOverride = 0;
    private const double DefaultAuxValue = 0;

    private readonly IErrorHandler? errorHandler;
    private readonly IDataBridge dataBridge;

    private readonly byte[] outputPacket;
    private readonly bool isLittleEndian;
    /// <summary>
    /// Holds decoded incoming packets between the bridge event and the handler loop. When 1000
    /// packets are waiting, the oldest is dropped instead of blocking the bridge, and the callback
    /// logs each drop at trace level.
    /// </summary>
    private readonly Channel<FromMachineData> packetQueue = Channel.CreateBounded<FromMachineData>(
        new BoundedChannelOptions(1000)
        {
            SingleWriter = true,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        },
        _ =>
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Dropped incoming machine data packet");
            }
        });

    /// <summary>
    /// Channels are keyed by configured Index; incoming packets and public calls look them up here,
    /// and an index missing from a dictionary is skipped or rejected by the caller.
    /// </summary>
    private readonly Dictionary<int, FromMachineActionChannel> fromMachineAcknowledgedActionChannels = new();
    private readonly Dictionary<int, FromMachineActionChannel> fromMachineActionChannels = new();
    private readonly Dictionary<int, ToMachineActionChannel> toMachineAcknowledgedActionChannels = new();
    private readonly Dictionary<int, ToMachineActionChannel> toMachineActionChannels = new();

    /// <summary>
    /// Record the sequence number and timestamp of the last packet that reached the queue; a packet
    /// that fails to decode or enqueue leaves them unchanged.
    /// </summary>
    private int lastPacketSequenceNumber = 0;
    private DateTime lastPacketTimestamp = DateTime.MinValue;
    private readonly object outputPacketLock = new();
    /// <summary>
    /// Passed by ref into FromMachineData.Create, so a value it sets carries over to the decoding
    /// of later packets.
    /// </summary>
    private int? AxisModeValue = null;

    /// <summary>
    /// Order matters here: the byte order must be known before the buffer is filled, and the buffer
    /// must be filled before the first send. A packet arriving between the bridge subscription and
    /// the start of the loop task simply waits in the queue. The initial send raises DataSent
    /// before any outside subscriber can have attached.
    /// </summary>
    public Machine(IMachineConfiguration machineConfiguration, IDataBridge dataBridge, IErrorHandler? errorHandler = null)
    {
        MachineConfiguration = machineConfiguration ?? throw new ArgumentNullException(nameof(machineConfiguration));
        this.dataBridge = dataBridge ?? throw new ArgumentNullException(nameof(dataBridge));
        this.errorHandler = errorHandler;
        
        InitializeActionChannels();
        
        // Read before any write, because WriteToOutputPacket uses it for every value.
        isLittleEndian = MachineConfiguration.MachineData.ByteOrder == PlcCommunicationByteOrder.LittleEndian;
        // Sized from the configured write area; every MemoryOffset used later must leave four
        // bytes inside it, or BlockCopy throws.
        outputPacket = new byte[MachineConfiguration.GetWriteAreaSize()];
        
        InitializeOutputPacket();
        
        this.dataBridge.BridgeDataReceived += DataBridge_BridgeDataReceived;

        _ = Task.Run(HandleIncomingPackets);
        SendOutputPacket();
    }
    
    /// <summary>
    /// TryAdd keeps the first configuration for an index, so a duplicated Index in the layout
    /// silently loses the later entry. Acknowledged from-machine channels also get
    /// WriteAcknowledgeArea to answer the machine. Unacknowledged to-machine channels get the fixed
    /// hold and reset times instead of waiting for acknowledgements.
    /// </summary>
    private void InitializeActionChannels()
    {
        foreach (FromMachineAcknowledgedActionConfiguration fromAckAction in 
                 MachineConfiguration.SignalLayout.FromMachineAcknowledgedActionConfigurations)
        {
            fromMachineAcknowledgedActionChannels.TryAdd(
                fromAckAction.Index, 
                new FromMachineActionChannel(fromAckAction.Index, RaiseActionReceivedAsync, WriteAcknowledgeArea));
        }
        
        foreach (FromMachineActionConfiguration fromAction in 
                 MachineConfiguration.SignalLayout.FromMachineActionConfigurations)
        {
            fromMachineActionChannels.TryAdd(
                fromAction.Index, 
                new FromMachineActionChannel(fromAction.Index, RaiseActionReceivedAsync));
        }
        
        foreach (ToMachineAcknowledgedActionConfiguration toAckAction in 
                 MachineConfiguration.SignalLayout.ToMachineAcknowledgedActionConfigurations)
        {
            toMachineAcknowledgedActionChannels.TryAdd(
                toAckAction.Index, 
                new ToMachineActionChannel(toAckAction.Index, WriteAcknowledgedActionArea));
        }
        
        foreach (ToMachineActionConfiguration toAction in 
                 MachineConfiguration.SignalLayout.ToMachineActionConfigurations)
        {
            toMachineActionChannels.TryAdd(
                toAction.Index, 
                new ToMachineActionChannel(toAction.Index, WriteActionArea, ActionConstants.ActionHoldTime, ActionConstants.ActionResetTime));
        }
    }
    /// <summary>
    /// Encodes the default value of every feed, speed and aux channel. Example: ScaleOffset 100.4
    /// gives (int)Math.Round(0 * factor + 100.4) = 100.
    /// </summary>
    private void InitializeOutputPacket()
    {
        // Feed Multiplicators
        foreach (var toMachineFeedMultiplicatorConfiguration in MachineConfiguration?.SignalLayout?.ToMachineFeedMultiplicatorConfigurations!)
        {
            int overrideValue = (int)

                Math.Round(DefaultFeedOverride * toMachineFeedMultiplicatorConfiguration.ScaleFactor +
                           toMachineFeedMultiplicatorConfiguration.ScaleOffset);
            WriteToOutputPacket(overrideValue, toMachineFeedMultiplicatorConfiguration.MemoryOffset);
        }
        
        // Speed Multiplicators
        foreach (var toMachineSpeedMultiplicatorConfiguration in MachineConfiguration?.SignalLayout?.ToMachineSpeedMultiplicatorConfigurations!)
        {
            int overrideValue = (int)

                Math.Round(DefaultSpindleSpeedOverride * toMachineSpeedMultiplicatorConfiguration.ScaleFactor +
                           toMachineSpeedMultiplicatorConfiguration.ScaleOffset);
            WriteToOutputPacket(overrideValue, toMachineSpeedMultiplicatorConfiguration.MemoryOffset);
        }   
        
        // Aux
        foreach (ToMachineAuxConfiguration toMachineAuxConfiguration in MachineConfiguration?.SignalLayout?.ToMachineAuxConfigurations!)
        {
            int overrideValue = (int)

                Math.Round(DefaultAuxValue * toMachineAuxConfiguration.ScaleFactor +
                           toMachineAuxConfiguration.ScaleOffset);
            WriteToOutputPacket(overrideValue, toMachineAuxConfiguration.MemoryOffset);
        }
      
    }

    /// <summary>
    /// Writes value as a four-byte int at offset, after EnsureEndianness adjusts it for the
    /// configured byte order. The lock is reentrant, so callers already holding outputPacketLock
    /// can call this to group several writes.
    /// </summary>
    private void WriteToOutputPacket(int value, int offset)
    {
        lock (outputPacketLock)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value.EnsureEndianness(isLittleEndian)), 0, outputPacket, offset, 4);
        }
    }

    /// <summary>
    /// Type and value are written under one outer lock so a concurrent send never copies the new
    /// type with the old value. Nothing is written or sent when the two offsets are equal.
    /// </summary>
    private void WriteAcknowledgedActionArea(int index, int actionType, int actionValue)
    {
        var actionConfiguration = MachineConfiguration.SignalLayout.ToMachineAcknowledgedActionConfigurations.Find(
            c => c.Index == index)!;
        if (actionConfiguration.TypeMemoryOffset != actionConfiguration.ValueMemoryOffset)
        {
            lock (outputPacketLock)
            {
                WriteToOutputPacket(actionType, actionConfiguration.TypeMemoryOffset);
                WriteToOutputPacket(actionValue, actionConfiguration.ValueMemoryOffset);
            }

            SendOutputPacket();
        }
    }

    /// <summary>
    /// Same as WriteAcknowledgedActionArea, but looks the index up among the unacknowledged action
    /// configurations.
    /// </summary>
    private void WriteActionArea(int index, int actionType, int actionValue)
    {
        var actionConfiguration = MachineConfiguration.SignalLayout.ToMachineActionConfigurations.Find(
            c => c.Index == index)!;
        if (actionConfiguration.TypeMemoryOffset != actionConfiguration.ValueMemoryOffset)
        {
            lock (outputPacketLock)
            {
                WriteToOutputPacket(actionType, actionConfiguration.TypeMemoryOffset);
                WriteToOutputPacket(actionValue, actionConfiguration.ValueMemoryOffset);
            }

            SendOutputPacket();
        }
    }

    /// <summary>
    /// Writes the acknowledge value at AckMemoryOffset and sends the buffer, but only when the
    /// configuration's type and value offsets differ.
    /// </summary>
    private void WriteAcknowledgeArea(int index, int acknowledge)
    {
        var configuration = MachineConfiguration.SignalLayout.FromMachineAcknowledgedActionConfigurations.Find(c => c.Index == index)!;
        if (configuration.TypeMemoryOffset != configuration.ValueMemoryOffset)
        {
            WriteToOutputPacket(acknowledge, configuration.AckMemoryOffset);
            SendOutputPacket();
        }
    }
    
    /// <summary>
    /// Copies the buffer under the lock so the bridge and DataSent handlers get a snapshot that
    /// later writes cannot change. It then writes and raises DataSent outside the lock, so a slow
    /// bridge does not block writers.
    /// </summary>
    private void SendOutputPacket()
    {
        byte[] dataPacket;
        lock (outputPacketLock)
        {
            dataPacket = new byte[outputPacket.Length];
            Buffer.BlockCopy(outputPacket, 0, dataPacket, 0, outputPacket.Length);
        }
        dataBridge.Write(dataPacket);
        RaiseDataSent(ToMachineData.Create(dataPacket, MachineConfiguration));
    }
        
    /// <summary>
    /// Acknowledgements are applied first, so to-machine actions waiting on them are released by
    /// this packet; entries whose Index has no channel are skipped. DataReceived is raised only
    /// after all channels have seen the packet.
    /// </summary>
    private void HandleIncomingPacket(FromMachineData packet)
    {
        foreach (var ack in packet.Acknowledgements)
        {
            if (toMachineAcknowledgedActionChannels.TryGetValue(ack.Index, out var toMachine))
            {
                toMachine.UpdateAcknowledgement(ack.AckValue);
            }
        }

        foreach (var ackAction in packet.AcknowledgedActionRequests)
        {
            if (fromMachineAcknowledgedActionChannels.TryGetValue(ackAction.Index, out var acknowledgedAction))
            {
                acknowledgedAction.UpdateActionChannel(ackAction.ActionType, ackAction.ActionValue);
            }
        }
        
        foreach (var action in packet.ActionRequests)
        {
            if (fromMachineActionChannels.TryGetValue(action.Index, out var fromMachineActionChannel))
            {
                fromMachineActionChannel.UpdateActionChannel(action.ActionType, action.ActionValue);
            }
        }
        
        RaiseDataReceived(packet);
    }

    /// <summary>
    /// Drains every queued packet, then waits for more. WaitToReadAsync returns false only once the
    /// writer is completed, which ends the loop. A packet that throws is logged and the loop moves
    /// on to the next one.
    /// </summary>
    private async ValueTask HandleIncomingPackets()
    {
        while (true)
        {
            while (packetQueue.Reader.TryRead(out var packet))
            {
                try
                {
                    HandleIncomingPacket(packet);
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.Error, $"Failed to handle incoming machine data packet: {ex}");
                }
            }

            if (!await packetQueue.Reader.WaitToReadAsync())
            {
                break;
            }
        }
    }

    /// <summary>
    /// Invokes handlers synchronously, then returns args.WaitForDeferralsAsync(), so the calling
    /// channel's task completes when that does; with no subscribers it completes at once.
    /// </summary>
    private Task RaiseActionReceivedAsync(ActionReceivedEventArgs args)
    {
        if (args == null)
        {
            throw new ArgumentNullException(nameof(args));
        }
        
        EventHandler<ActionReceivedEventArgs>? handler = ActionReceived;
        
        if (handler == null)
        {
            return Task.CompletedTask;
        }
        
        handler(this, args);
        
        return args.WaitForDeferralsAsync();
    }

    private void RaiseDataReceived(FromMachineData data)
    {
        DataReceived?.Invoke(this, new DataReceivedEventArgs(data));
    }
    
    private void RaiseDataSent(ToMachineData data)
    {
        DataSent?.Invoke(this, new DataSentEventArgs(data));
    }
    
    private void ResetActionChannels()
    {
        foreach (var channel in fromMachineAcknowledgedActionChannels.Values)
        {
            channel.Reset();
        }

        foreach (var channel in fromMachineActionChannels.Values)
        {
            channel.Reset();
        }
        
        foreach (var channel in toMachineAcknowledgedActionChannels.Values)
        {
            channel.Reset();
        }

        foreach (var channel in toMachineActionChannels.Values)
        {
            channel.Reset();
        }
    }

    /// <summary>
    /// Writes each feed and speed channel's ScaleOffset, truncated to int, back into the buffer and
    /// sends once; aux channels keep their current words.
    /// </summary>
    private void ResetMultiplicators()
    {
        lock (outputPacketLock)
        {
            if (MachineConfiguration?.SignalLayout?.ToMachineFeedMultiplicatorConfigurations != null)
            {
                foreach (var channelConfig in MachineConfiguration.SignalLayout.ToMachineFeedMultiplicatorConfigurations)
                {
                    WriteToOutputPacket((int)channelConfig.ScaleOffset, channelConfig.MemoryOffset);
                }
            }

            if (MachineConfiguration?.SignalLayout?.ToMachineSpeedMultiplicatorConfigurations != null)
            {
                foreach (var channelConfig in MachineConfiguration.SignalLayout
                             .ToMachineSpeedMultiplicatorConfigurations)
                {
                    WriteToOutputPacket((int)channelConfig.ScaleOffset, channelConfig.MemoryOffset);
                }
            }
        }

        SendOutputPacket();
    }
    
    /// <summary>
    /// Returns ChannelIndexOutOfRange when no configuration matched and ValueOutOfRange outside the
    /// inclusive MinValue..MaxValue range; otherwise it scales and writes without sending. Example:
    /// value 1.25 with ScaleFactor 100 and ScaleOffset 0 gives 125. Math.Round rounds halves to
    /// even, so 12.5 gives 12.
    /// </summary>
    private ToMachineDataUpdateResult SetToMachineData(IToMachineDataConfiguration? channelConfig, double value)
    {
        if (channelConfig == null)
        {
            return ToMachineDataUpdateResult.ChannelIndexOutOfRange;
        }
        
        if (value > channelConfig.MaxValue || value < channelConfig.MinValue)
        {
            return ToMachineDataUpdateResult.ValueOutOfRange;
        }

        int writeValue = (int)Math.Round(value * channelConfig.ScaleFactor + channelConfig.ScaleOffset);
        
        WriteToOutputPacket(writeValue, channelConfig.MemoryOffset);
        
        return ToMachineDataUpdateResult.Success;
    }

    /// <summary>
    /// Sends only on Success, so a rejected value leaves the last packet sent to the machine
    /// unchanged.
    /// </summary>
    private ToMachineDataUpdateResult SetAndSendToMachineData(IToMachineDataConfiguration? channelConfig, double value)
    {
        var result = SetToMachineData(channelConfig, value);
        if (result == ToMachineDataUpdateResult.Success)
        {
            SendOutputPacket();
        }
        return result;
    }
    
    /// <summary>
    /// An async void handler, so every exception is caught and logged here; otherwise it would
    /// escape to the raiser's context. The data is copied with ToArray before decoding, and with
    /// DropOldest, WriteAsync does not wait for room.
    /// </summary>
    private async void DataBridge_BridgeDataReceived(object? sender, BridgeDataReceivedEventArgs e)
    {
        try
        {
            FromMachineData packet;
            packet = FromMachineData.Create(e.Timestamp, e.Data.ToArray(), MachineConfiguration, ref AxisModeValue);
            
            await packetQueue.Writer.WriteAsync(packet);

            lastPacketSequenceNumber = e.SequenceNumber;
            lastPacketTimestamp = packet.Timestamp;
        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Error, $"Failed to process incoming machine data: {ex}");
        }
    }

    public IMachineConfiguration MachineConfiguration { get; }

    public event EventHandler<ActionReceivedEventArgs>? ActionReceived;

    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    public event EventHandler<DataSentEventArgs>? DataSent;

    /// <summary>
    /// The request is handed back once queued, not once performed; its Status and
    /// ActionRequestCompleted report progress. Unknown indexes throw ArgumentOutOfRangeException.
    /// </summary>
    public async Task<IActionRequest> SendAcknowledgedActionAsync(int channelIndex, int actionType, int actionValue)
    {
        if (toMachineAcknowledgedActionChannels.TryGetValue(channelIndex, out var channel))
        {
            var actionItem = new ActionRequest(actionType, actionValue);
            await channel.EnqueueActionItem(actionItem);
            return actionItem;
        }

        throw new ArgumentOutOfRangeException(nameof(channelIndex));
    }

    public async Task<IActionRequest> SendActionAsync(int channelIndex, int actionType, int actionValue)
    {
        if (toMachineActionChannels.TryGetValue(channelIndex, out var channel))
        {
            var actionItem = new ActionRequest(actionType, actionValue);
            await channel.EnqueueActionItem(actionItem);
            return actionItem;
        }

        throw new ArgumentOutOfRangeException(nameof(channelIndex));
    }

    public ToMachineDataUpdateResult SetFeedMultiplicator(int channelIndex, double value)
    {
        var channelConfig = MachineConfiguration?.SignalLayout?.ToMachineFeedMultiplicatorConfigurations?.Find(
            c => c.Index == channelIndex);
        return SetAndSendToMachineData(channelConfig, value);
    }

    public ToMachineDataUpdateResult SetSpeedMultiplicator(int channelIndex, double value)
    {
        var channelConfig = MachineConfiguration?.SignalLayout?.ToMachineSpeedMultiplicatorConfigurations?.Find(
            c => c.Index == channelIndex);
        return SetAndSendToMachineData(channelConfig, value);
    }

    public ToMachineDataUpdateResult SetAux(int auxIndex, double value)
    {
        var channelConfig = MachineConfiguration?.SignalLayout?.ToMachineAuxConfigurations?.Find(
            c => c.Index == auxIndex);
        return SetAndSendToMachineData(channelConfig, value);
    }

    /// <summary>
    /// Applies each request independently and sends one packet if at least one succeeded; failing
    /// entries are skipped without a report. Null or empty input does nothing.
    /// </summary>
    public void SetAux(params ToMachineDataUpdateRequest[] channelValues)
    {
        if (channelValues == null || channelValues.Length == 0)
        {
            return;
        }

        bool anyUpdated = false;
        foreach (var request in channelValues)
        {
            var channelConfig = MachineConfiguration?.SignalLayout?.ToMachineAuxConfigurations?.Find(
                c => c.Index == request.ChannelIndex);
            if (SetToMachineData(channelConfig, request.Value) == ToMachineDataUpdateResult.Success)
            {
                anyUpdated = true;
            }
        }

        if (anyUpdated)
        {
            SendOutputPacket();
        }
    }

    /// <summary>
    /// False for an unknown index, or while the channel has queued or running work.
    /// </summary>
    public bool IsAcknowledgedActionChannelAvailable(int channelIndex)
    {
        return toMachineAcknowledgedActionChannels.TryGetValue(channelIndex, out var channel) && channel.IsAvailable;
    }

    public bool IsActionChannelAvailable(int channelIndex)
    {
        return toMachineActionChannels.TryGetValue(channelIndex, out var channel) && channel.IsAvailable;
    }

    /// <summary>
    /// Cancels and clears all action channels first, then restores the feed and speed words and
    /// sends.
    /// </summary>
    public void Reset()
    {
        ResetActionChannels();
        ResetMultiplicators();
    }
}
