/*
 * Connects a machine controller to this program through a data bridge. Incoming frames are parsed
 * into packets and put on a bounded queue. A background loop takes them off the queue, updates the
 * channel, spindle and axis objects, and raises DataReceived. Outgoing data lives in one locked
 * byte buffer: callers patch values at offsets taken from the configuration, and the whole buffer
 * is copied to the bridge on each send, which raises DataSent. Channel status flags are kept per
 * channel and rewritten into the buffer after every change. Action requests from all channels are
 * merged and handled one at a time. Each one is rejected with an error code or acknowledged, and
 * accepted ones are passed to subscribers registered per action type.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Machine.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;

public class Cpc2DataHandler : IDisposable
{
    private readonly IMachineConfigurationCpc2 machineConfiguration;
    private readonly IDataBridge dataBridge;
    private IObservable<Cpc2ActionRequest> actionReceived;
    /// <summary>
    /// The one buffer that every outgoing write patches. The code here uses offset 0 for the echoed
    /// heartbeat byte. Each channel block starts at its ToMachineOffset and holds the status word
    /// at +0, alarm information at +2, the action type or error code at +4 and the action return
    /// value at +6.
    /// </summary>
    private readonly byte[] outputPacket;
    private readonly bool isLittleEndian;

    private int lastPacketSequenceNumber;
    private DateTime lastPacketTimestamp;
    /// <summary>
    /// Non-null only while the 5-second one-shot timer started by ClearAlarm is pending; SendAlarm
    /// checks it to suppress alarms on channels with no running program.
    /// </summary>
    private Timer alarmSuspension;
    private byte lastHeartBeat;
    /// <summary>
    /// Stopwatch ticks taken when the heartbeat byte last changed; IsHeartBeatActive measures from
    /// here.
    /// </summary>
    private long heartBeatTimestamp;

    internal DataSource<FromMachineStatus> _machineStatusSource = new(FromMachineStatus.None);

    public List<MachineChannel> MachineChannelData { get; } = new();

    /// <summary>
    /// Seeded with None for every configured channel index. The indexers in SendAlarm, ClearAlarm
    /// and the Set* methods throw KeyNotFoundException for any index that was not seeded here.
    /// </summary>
    private ConcurrentDictionary<int, ToMachineChannelStatus> channelStatuses = new();

    public List<MachineSpindle> ActualSpeeds { get; } = new();

    public List<MachineAxis> ActualPositions { get; } = new();

    /// <summary>
    /// Holds one entry per action type, created on the first ActionReceived call for that type.
    /// HandleActionRequest rejects action types that have no entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, Cpc2Action> supportedActions = new();

    /// <summary>
    /// Holds up to 1000 parsed packets between the bridge event (the one writer) and
    /// HandleIncomingPackets (the one reader). When the queue is full, the oldest packet is dropped
    /// and the callback below logs it, so under overload the newest data is kept.
    /// </summary>
    private readonly Channel<FromMachineDataCpc2> packetQueue = Channel.CreateBounded<FromMachineDataCpc2>(new BoundedChannelOptions(capacity: 1000)
    {
        SingleWriter = true,
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropOldest
    },
    _ =>
    {
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Dropped incoming machine data packet");
        }
    });

    /// <summary>
    /// Serializes every write into outputPacket and the snapshot taken in SendOutputPacket, so a
    /// send never copies a half-written multi-byte value.
    /// </summary>
    private readonly object outputPacketLock = new();

    /// <summary>
    /// Receives true each time an acknowledgement is written for channel 0.
    /// </summary>
    private readonly Subject<bool> isActionResetPendingSubject = new();

    /// <summary>
    /// The bridge handler is attached before the consumer task starts. Frames that arrive in
    /// between stay in packetQueue until HandleIncomingPackets begins reading. The final send
    /// pushes the freshly allocated buffer to the bridge once.
    /// </summary>
    public Cpc2DataHandler(IDataBridge dataBridge, IMachineConfigurationCpc2 configuration)
    {
        this.machineConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.dataBridge = dataBridge ?? throw new ArgumentNullException(nameof(dataBridge));
        this.isLittleEndian = machineConfiguration.MachineMetaData.ByteOrder == PlcCommunicationByteOrder.LittleEndian;
        // The buffer length is fixed here. Any write whose offset and length fall outside it is
        // caught and logged by the write helpers, and nothing is written.
        this.outputPacket = new byte[machineConfiguration.GetWriteAreaSize()];

        dataBridge.BridgeDataReceived += OnBridgeDataReceived;

        InitializeFromConfiguration();
        // Fire-and-forget. Each packet's exceptions are caught inside the loop, so one bad packet
        // does not end it.
        _ = Task.Run(HandleIncomingPackets);

        SendOutputPacket();
    }

    public event EventHandler<Cpc2DataReceivedEventArgs>? DataReceived;
    public event EventHandler<Cpc2DataSentEventArgs>? DataSent;

    public ISingleDataSource<FromMachineStatus> MachineStatusSource => _machineStatusSource;

    /// <summary>
    /// Callers asking for the same action type share one subject. Only the validator passed on the
    /// first call for a type is kept.
    /// </summary>
    public IObservable<Cpc2ActionRequest> ActionReceived(ushort actionType, Func<int, bool>? validator = null) => GetSupportedAction(actionType, validator).AsObservable();

    /// <summary>
    /// Builds the channel, spindle and axis objects in configuration order and treats a null list
    /// as empty. Later lookups match on Index, not on position in the list.
    /// </summary>
    private void InitializeFromConfiguration()
    {
        foreach (var c in machineConfiguration.SignalLayout.MachineChannelConfigurations ?? new List<MachineChannelConfig>())
        {
            var machineChannel = new MachineChannel(c.Index, c.Name, c.Description);
            MachineChannelData.Add(machineChannel);

            channelStatuses.TryAdd(c.Index, ToMachineChannelStatus.None);
        }

        foreach (var spindle in machineConfiguration.SignalLayout.MachineSpindleConfigurations ?? new List<MachineSpindleConfiguration>())
        {
            var machineSpindle = new MachineSpindle(spindle.Index, spindle.Name, spindle.Description);
            ActualSpeeds.Add(machineSpindle);
        }

        foreach (var machineAxisConfiguration in machineConfiguration.SignalLayout.FromMachineAxesConfigurations ?? new List<FromMachineAxisConfiguration>())
        {
            var machineAxis = new MachineAxis(machineAxisConfiguration.Index, machineAxisConfiguration.Name, machineAxisConfiguration.Type, machineAxisConfiguration.Description);

            ActualPositions.Add(machineAxis);
        }

        // Initialize the action received observable
        actionReceived = Observable.Merge(MachineChannelData.Select(cd => cd.ActionSource));

        // FromAsync does not start until it is subscribed, and Concat subscribes to the next inner
        // observable only after the previous one completes. So each HandleActionRequest, including
        // its wait for reset, finishes before the next request is handled.
        actionReceived
            .Select(ar => Observable.FromAsync(async () =>
            {
                await HandleActionRequest(ar);
            }))
            .Concat()
            .Subscribe();
    }

    /// <summary>
    /// True when the heartbeat byte changed less than 501 ms ago. With a change at time t, this is
    /// true at t+500 ms and false at t+501 ms.
    /// </summary>
    public bool IsHeartBeatActive => Stopwatch.GetElapsedTime(heartBeatTimestamp).TotalMilliseconds < 501;

    /// <summary>
    /// An async void event handler. A frame that fails to parse is logged and dropped before it
    /// reaches the queue. Because the queue drops old items instead of waiting, the write does not
    /// stall the bridge.
    /// </summary>
    private async void OnBridgeDataReceived(object? sender, BridgeDataReceivedEventArgs e)
    {
        FromMachineDataCpc2 fromMachineData;
        try
        {
            fromMachineData = FromMachineDataCpc2.Create(e.Timestamp, e.Data.ToArray(), machineConfiguration);
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Failed to process incoming machine data: {0}", ex.Message);
            }
            return;
        }
        await packetQueue.Writer.WriteAsync(fromMachineData);

        lastPacketSequenceNumber = e.SequenceNumber;
        lastPacketTimestamp = fromMachineData.Timestamp;

        // Echoes the heartbeat byte back at offset 0 and sends at once, but only when the byte
        // changes. Receiving 7, 7, 8 after 0 causes two sends: one on the first 7 and one on the
        // 8.
        if (lastHeartBeat != fromMachineData.HeartBeat)
        {
            lastHeartBeat = fromMachineData.HeartBeat;
            heartBeatTimestamp = Stopwatch.GetTimestamp();
            WriteDataToOutputPacket([ fromMachineData.HeartBeat ], 0);
            SendOutputPacket();
        }
    }

    /// <summary>
    /// Takes a snapshot under the lock, then writes to the bridge and raises DataSent outside the
    /// lock. Slow bridge I/O or event handlers therefore never block writers. If the copy fails,
    /// nothing is sent.
    /// </summary>
    private void SendOutputPacket()
    {
        byte[] outputPacketToSend;

        lock (outputPacketLock)
        {
            outputPacketToSend = new byte[outputPacket.Length];

            try
            {
                Array.Copy(outputPacket, 0, outputPacketToSend, 0, outputPacket.Length);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Failed to copy outputPacket: {0}", ex.Message);
                }

                return;
            }
        }

        dataBridge.Write(outputPacketToSend);
        RaiseDataSent(ToMachineDataCpc2.Create(outputPacketToSend, machineConfiguration));
    }

    /// <summary>
    /// Copies the raw bytes unchanged, so the caller is responsible for byte order. Array.Copy
    /// checks the range before copying, so an out-of-range offset leaves the buffer untouched and
    /// only logs.
    /// </summary>
    private void WriteDataToOutputPacket(byte[] data, int offset)
    {
        lock (outputPacketLock)
        {
            try
            {
                Array.Copy(data, 0, outputPacket, offset, data.Length);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Failed to write value to outputPacket: {0}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reads the configured byte order on every call, converts the value with EnsureEndianness and
    /// writes exactly 2 bytes at the offset.
    /// </summary>
    private void WriteValueToOutputPacket(ushort value, int offset)
    {
        bool isLittleEndianOut = machineConfiguration.MachineMetaData.ByteOrder == PlcCommunicationByteOrder.LittleEndian;

        lock (outputPacketLock)
        {
            byte[] data = BitConverter.GetBytes(value.EnsureEndianness(isLittleEndianOut));
            try
            {
                Array.Copy(data, 0, outputPacket, offset, 2);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Failed to write value to outputPacket: {0}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// A single byte needs no byte-order handling.
    /// </summary>
    private void WriteValueToOutputPacket(byte value, int offset)
    {
        lock (outputPacketLock)
        {
            var data = new byte[] { value };
            try
            {
                Array.Copy(data, 0, outputPacket, offset, 1);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Failed to write value to outputPacket: {0}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Drains everything that is available, then waits again. The loop ends only after Dispose
    /// completes the writer and the queue is empty.
    /// </summary>
    private async ValueTask HandleIncomingPackets()
    {
        while (await packetQueue.Reader.WaitToReadAsync())
        {
            while (packetQueue.Reader.TryRead(out FromMachineDataCpc2 packet))
            {
                try
                {
                    HandleIncomingPacket(packet);
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Failed to handle incoming machine data packet: {0}", ex.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the packet in this order: machine status, channels, spindles, axes. It then raises
    /// DataReceived, so handlers see the objects already updated. Entries whose Index is not in the
    /// configuration are ignored.
    /// </summary>
    private void HandleIncomingPacket(FromMachineDataCpc2 packet)
    {
        _machineStatusSource.AddData(packet.MachineStatus);

        foreach (var channelData in packet.MachineChannelData)
        {
            var machineChannel = MachineChannelData.FirstOrDefault(c => c.Index == channelData.Index);
            machineChannel?.Update(channelData);
        }

        foreach (var spindleData in packet.ActualSpeeds)
        {
            var machineSpindle = ActualSpeeds.FirstOrDefault(s => s.Index == spindleData.Index);
            machineSpindle?.Update(spindleData.Value);
        }

        foreach (var positionData in packet.ActualPositions)
        {
            var machineAxis = ActualPositions.FirstOrDefault(a => a.Index == positionData.Index);
            machineAxis?.Update(positionData.Value);
        }

        RaiseDataReceived(packet);
    }

    private void RaiseDataReceived(FromMachineDataCpc2 data)
    {
        DataReceived?.Invoke(this, new Cpc2DataReceivedEventArgs(data));
    }

    private void RaiseDataSent(ToMachineDataCpc2 data)
    {
        DataSent?.Invoke(this, new Cpc2DataSentEventArgs(data));
    }

    private IObservable<bool> isActionResetPending => isActionResetPendingSubject.AsObservable();

    /// <summary>
    /// Clears the return-value word (+6) and writes the action type or error code into +4. Both
    /// changes go out in the same packet. A channel index missing from the configuration is logged
    /// and nothing is sent.
    /// </summary>
    public void SendActionAcknowledgement(int channel, ushort actionType)
    {
        var channelConfiguration = machineConfiguration.SignalLayout.MachineChannelConfigurations?.FirstOrDefault(c => c.Index == channel);

        if (channelConfiguration == null)
        {
            Log.Write(LogLevel.Error, $"Channel with index {channel} not found in machine configuration.");
            return;
        }

        WriteValueToOutputPacket((ushort)0, channelConfiguration.ToMachineOffset + 6);
        WriteValueToOutputPacket(actionType, channelConfiguration.ToMachineOffset + 4);
        if (channel == 0)
        {
            isActionResetPendingSubject.OnNext(true); // Action reset is pending
        }

        SendOutputPacket();
    }

    /// <summary>
    /// Waits for the request's WaitForReset before writing, so the return value is sent only after
    /// that reset has completed.
    /// </summary>
    public async Task SendActionReturnValue(Cpc2ActionRequest request, ushort actionValue)
    {
        await request.WaitForReset;
        SendActionReturnValue(request.Channel, actionValue);
    }

    /// <summary>
    /// Writes the value to +6 and clears +4 in one packet, then marks the channel's action done. An
    /// unknown channel logs an error, and SetActionDone is not called.
    /// </summary>
    public void SendActionReturnValue(int channel, ushort actionValue)
    {
        var channelConfiguration = machineConfiguration.SignalLayout.MachineChannelConfigurations?.FirstOrDefault(c => c.Index == channel);

        if (channelConfiguration == null)
        {
            Log.Write(LogLevel.Error, $"Channel with index {channel} not found in machine configuration.");
            return;
        }

        WriteValueToOutputPacket(actionValue, channelConfiguration.ToMachineOffset + 6);
        WriteValueToOutputPacket((ushort)0, channelConfiguration.ToMachineOffset + 4);

        SendOutputPacket();

        MachineChannelData.FirstOrDefault(c => c.Index == channel)?.SetActionDone();
    }

    /// <summary>
    /// Set an Aux value in the output packet based on the index and value.
    /// </summary>
    /// <param name="auxIndex"> The index of the Aux value to set. </param>
    /// <param name="value"> The value to set </param>
    public void SetAux(int auxIndex, int value)
    {
        // Only the low 16 bits of value are written: 70000 becomes 70000 − 65536 = 4464, and -1
        // becomes 65535. Nothing is sent here; the value goes out with the next SendOutputPacket.
        var auxConfiguration = machineConfiguration?.SignalLayout?.ToMachineAuxConfigurations?.FirstOrDefault(c => c.Index == auxIndex);

        if (auxConfiguration == null)
        {
            Log.Write(LogLevel.Error, $"Auxiliary with index {auxIndex} not found in machine configuration.");
            return;
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "SetAux: auxIndex: {0}; value: {1}; offset: {2}", auxIndex, value, auxConfiguration.MemoryOffset);
        }
        WriteValueToOutputPacket((ushort)value, auxConfiguration.MemoryOffset);
    }

    /// <summary>
    /// Rewrites the status word of every channel, not only the one that changed, taking each value
    /// from channelStatuses (None if missing). It does not send.
    /// </summary>
    private void SetChannelStatuses()
    {
        foreach (var channel in MachineChannelData)
        {
            var channelConfiguration = machineConfiguration.SignalLayout.MachineChannelConfigurations?.FirstOrDefault(c => c.Index == channel.Index);

            if (channelConfiguration == null)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"Channel with index {channel.Index} not found in machine configuration.");
                }
                continue;
            }

            if (!channelStatuses.TryGetValue(channel.Index, out var status))
            {
                status = ToMachineChannelStatus.None;
            }

            var data = BitConverter.GetBytes(((ushort)status).EnsureEndianness(true));
            WriteDataToOutputPacket(
                data,
                channelConfiguration.ToMachineOffset
            );
        }
    }

    public void SendAlarm(int channelIndex, ToMachineChannelStatus alarmSeverity, ushort alarmInformation)
    {
        // Masking with 0xFF00 keeps the high byte, which must equal exactly one of the three stop
        // levels. The bits outside the mask are still ORed into the channel status below.
        var alarmLevel = alarmSeverity & (ToMachineChannelStatus)0xFF00;

        if (alarmLevel != ToMachineChannelStatus.AlarmStopMachine
            && alarmLevel != ToMachineChannelStatus.AlarmStopInterrupt
            && alarmLevel != ToMachineChannelStatus.AlarmStopSelected)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, $"Invalid alarm severity: {alarmLevel}. Must be one of AlarmStopMachine, AlarmStopInterrupt, or AlarmStopSelected.");
            }
            return;
        }

        var channelConfiguration = machineConfiguration.SignalLayout.MachineChannelConfigurations?.FirstOrDefault(c => c.Index == channelIndex);
        if (channelConfiguration == null)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, $"Channel with index {channelIndex} not found in machine configuration.");
            }
            return;
        }

        var channel = MachineChannelData.FirstOrDefault(c => c.Index == channelIndex);
        var isProgramRunning = channel?.StatusSource.Output.HasFlag(FromMachineChannelStatus.ProgramRunning) == true;

        // For 5 seconds after any ClearAlarm call, on any channel, alarms are dropped unless this
        // channel reports ProgramRunning. A channel missing from MachineChannelData counts as not
        // running.
        if (alarmSuspension != null && !isProgramRunning)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"Alarm for channel {channelIndex} suppressed due to recent alarm clearance.");
            }
            return;
        }

        // The key exists because channelStatuses was seeded from the same configuration list that
        // was just matched.
        var oldStatus = channelStatuses[channelIndex];
        // Flags are ORed in, so alarms add up until ClearAlarm removes them.
        channelStatuses[channelIndex] = oldStatus | alarmSeverity;

        SetChannelStatuses();

        // Ranks StopMachine above StopInterrupt above StopSelected, and compares against the
        // status from before the OR above. If StopInterrupt is active, a new StopSelected gives
        // false and the information word stays as it was, while a new StopMachine gives true.
        var isHigherSeverity =
            (alarmLevel == ToMachineChannelStatus.AlarmStopMachine
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopMachine))
            || (alarmLevel == ToMachineChannelStatus.AlarmStopInterrupt
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopMachine)
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopInterrupt))
            || (alarmLevel == ToMachineChannelStatus.AlarmStopSelected
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopMachine)
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopInterrupt)
                && !oldStatus.HasFlag(ToMachineChannelStatus.AlarmStopSelected));

        if (isHigherSeverity)
        {
            WriteValueToOutputPacket(alarmInformation, channelConfiguration.ToMachineOffset + 2);
        }
        else if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "Alarm suppressed as severity is not higher than active alarm.");
        }

        // Sends even when the information word is left unchanged, because the status flags may
        // have changed.
        SendOutputPacket();
    }

    public void ClearAlarm(int channelIndex)
    {
        var channelConfiguration = machineConfiguration.SignalLayout.MachineChannelConfigurations?.FirstOrDefault(c => c.Index == channelIndex);
        
        if (channelConfiguration == null)
        {
            Log.Write(LogLevel.Error, $"Channel with index {channelIndex} not found in machine configuration.");
            return;
        }

        // Removes only the three alarm bits. Tool and battery flags stay as they are.
        channelStatuses[channelIndex] &= ~(ToMachineChannelStatus.AlarmStopMachine | ToMachineChannelStatus.AlarmStopInterrupt | ToMachineChannelStatus.AlarmStopSelected);

        SetChannelStatuses();

        WriteValueToOutputPacket((ushort)0, channelConfiguration.ToMachineOffset + 2);
        SendOutputPacket();

        // Suppress alarms until program has start running
        alarmSuspension?.Dispose();
        // A one-shot timer (period Infinite). Its callback sets the field back to null, which ends
        // suppression.
        alarmSuspension = new Timer(_ => {
            alarmSuspension?.Dispose();
            alarmSuspension = null;
        }, null, 5000, Timeout.Infinite);
    }

    /// <summary>
    /// Each channel's ClearAlarm sends its own packet and restarts the shared suppression timer.
    /// </summary>
    public void ClearAllAlarms()
    {
        foreach (var channel in MachineChannelData)
        {
            ClearAlarm(channel.Index);
        }
    }

    /// <summary>
    /// This method and the two after it only update the flag and rewrite the status words. The
    /// change reaches the machine with the next send.
    /// </summary>
    public void SetToolConnected(int channelIndex, bool isConnected)
    {
        if (isConnected) {
            channelStatuses[channelIndex] |= ToMachineChannelStatus.ToolConnected;
        } else {
            channelStatuses[channelIndex] &= ~ToMachineChannelStatus.ToolConnected;
        }

        SetChannelStatuses();
    }

    public void SetToolInCut(int channelIndex, bool isInCut)
    {
        if (isInCut) {
            channelStatuses[channelIndex] |= ToMachineChannelStatus.ToolInCut;
        } else {
            channelStatuses[channelIndex] &= ~ToMachineChannelStatus.ToolInCut;
        }

        SetChannelStatuses();
    }

    public void SetBatteryNotLow(int channelIndex, bool isNotLow)
    {
        if (isNotLow) {
            channelStatuses[channelIndex] |= ToMachineChannelStatus.BatteryNotLow;
        } else {
            channelStatuses[channelIndex] &= ~ToMachineChannelStatus.BatteryNotLow;
        }

        SetChannelStatuses();
    }

    /// <summary>
    /// Creates the entry and its filtered subscription only on the first call for a type. A later
    /// call returns the existing subject and ignores its validator. The filter also applies the
    /// validator, so subscribers receive only matching, valid requests.
    /// </summary>
    private CountSubject<Cpc2ActionRequest> GetSupportedAction(ushort actionType, Func<int, bool>? validator = null)
    {
        if (!supportedActions.TryGetValue(actionType, out var action))
        {
            action = new Cpc2Action(actionType, validator);
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                var hasValidator = validator == null ? "not set" : "set";
                Log.Write(LogLevel.Information, "ActionType: {0} - validator {1}", actionType, hasValidator);
            }
            supportedActions[actionType] = action;

            _ = actionReceived
                .Where(ar => ar != null && ar.ActionType == actionType && (validator == null || validator(ar.Value)))
                .Subscribe(action.ActionSubject);
        }

        return action.ActionSubject;
    }

    /// <summary>
    /// There are three rejection paths: unknown action type, no subscribers, and a value the
    /// validator refuses. Each writes an error code, waits for reset and then returns 0. An
    /// accepted request is acknowledged with its own action type, and its return value comes later
    /// from a subscriber calling SendActionReturnValue.
    /// </summary>
    private async Task HandleActionRequest(Cpc2ActionRequest? actionRequest)
    {
        if (actionRequest == null)
        {
            return;
        }

        if (!supportedActions.ContainsKey(actionRequest.ActionType))
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, $"Received unsupported action type: {actionRequest.ActionType} on channel {actionRequest.Channel}. Ignoring.");
            }
            SendActionAcknowledgement(actionRequest.Channel, Cpc2Actions.ActionUnsupportedErrorAck);
            await SendActionReturnValue(actionRequest, 0);
            return;
        }

        Log.Write(LogLevel.Information, "Action type {0} is supported, has {1} subscribers.", actionRequest.ActionType, supportedActions[actionRequest.ActionType].ActionSubject.Count);

        if (supportedActions[actionRequest.ActionType].ActionSubject.Count == 0)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, $"Received action type: {actionRequest.ActionType} on channel {actionRequest.Channel} with no subscribers. Ignoring.");
            }
            SendActionAcknowledgement(actionRequest.Channel, Cpc2Actions.ActionUnsupportedErrorAck);
            await SendActionReturnValue(actionRequest, 0);
            // Removing the type means the next ActionReceived call for it creates a fresh entry
            // with a new validator.
            supportedActions.TryRemove(actionRequest.ActionType, out _);
            return;
        }

        var validator = supportedActions[actionRequest.ActionType].IsValidValue;
        if (validator != null && !validator(actionRequest.Value))
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, $"Received action type: {actionRequest.ActionType} on channel {actionRequest.Channel} with out-of-range value: {actionRequest.Value}. Ignoring.");
            }
            SendActionAcknowledgement(actionRequest.Channel, Cpc2Actions.ActionValueOutOfRangeErrorAck);
            await SendActionReturnValue(actionRequest, 0);
            return;
        }

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, $"Received action request: ActionType={actionRequest.ActionType}, ChannelIndex={actionRequest.Channel}, Value={actionRequest.Value}");
        }
        SendActionAcknowledgement(actionRequest.Channel, (ushort)actionRequest.ActionType);
    }
    /// <summary>
    /// Detaches from the bridge before completing the writer, so no new packets are queued. The
    /// consumer loop then drains what remains and exits.
    /// </summary>
    public void Dispose()
    {
        dataBridge.BridgeDataReceived -= OnBridgeDataReceived;
        packetQueue.Writer.Complete();
    }
}
