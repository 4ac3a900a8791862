/*
 * Turns a byte stream into a flow of framed packets and back, using three long-running tasks
 * joined by two bounded channels. The receive task scans incoming bytes for the packet prefix,
 * reads a packet and queues it. The handle task takes queued packets, checks their checksum,
 * compares per-source packet counters to estimate losses and raises PacketReceived. The send task
 * writes the packets that SendPacket queued. StartAsync must run before any traffic flows; Stop
 * completes the channels, cancels the tasks and disposes the reader and writer in send, receive,
 * handle order, while traffic counters accumulate in a shared ConnectionStatistics, both overall
 * and per network node.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    /// <summary>
    /// StartAsync builds the channels, tasks and token sources afresh each time it is not skipped.
    /// Stop and the ending loops set them back to null, so every member that reads them has to cope
    /// with null.
    /// </summary>
    public class StreamPacketHandler : IPacketSource, IDisposable
    {
        #region Public Constants
        /// <summary>
        /// A packet whose body takes longer than this to read is dropped and prefix scanning
        /// restarts. The time is measured from just after its prefix matched, so this does not
        /// limit how long the prefix search itself takes.
        /// </summary>
        public const int ReceiveTimeoutMilliseconds = 3000;
        #endregion

        #region Private Fields

        /// <summary>
        /// Filled by the receive task and drained by the handle task, which sets it to null when
        /// its loop ends.
        /// </summary>
        private Channel<Packet> _incomingPackets;
        /// <summary>
        /// Filled by SendPacket and drained by the send task, which sets it to null when its loop
        /// ends normally.
        /// </summary>
        private Channel<Packet> _outgoingPackets;

        private Task _receiveTask;
        private Task _handleTask;
        private Task _sendQueueTask;
        private CancellationTokenSource _receiveTaskCancellationTokenSource;
        private CancellationTokenSource _handleTaskCancellationTokenSource;
        private CancellationTokenSource _sendQueueTaskCancellationTokenSource;

        /// <summary>
        /// Stop clears this before it cancels anything. Failures caused by the shutdown itself are
        /// therefore not logged as errors or reported as the Error state by the receive and handle
        /// loops.
        /// </summary>
        private bool _shouldBeRunning;
        private bool disposedValue;
        /// <summary>
        /// Holds the last packet counter seen from each source address; the handle loop compares
        /// against it to count gaps.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, ushort> PacketCounterReceived = new ConcurrentDictionary<ushort, ushort>();
        /// <summary>
        /// Holds the last counter handed out per destination by GetNextPacketSentCount.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, ushort> PacketCounterSent = new ConcurrentDictionary<ushort, ushort>();

        private StreamPacketHandlerState _state;
        /// <summary>
        /// A one-slot gate. PauseReceive takes the slot, and the receive loop then blocks on it
        /// before its next packet until ResumeReceive gives the slot back.
        /// </summary>
        private readonly SemaphoreSlim _isReceivingResetEvent = new SemaphoreSlim(1, 1);
        #endregion

        #region Public Constructors
        /// <summary>
        /// One stream serves both reading and writing, so the reader and writer share a single base
        /// stream.
        /// </summary>
        public StreamPacketHandler(Stream stream)
        {
            InputReader = new PacketStreamReader(stream);
            OutputWriter = new PacketStreamWriter(stream);
        }

        public StreamPacketHandler(Stream inputStream, Stream outputStream)
        {
            InputReader = new PacketStreamReader(inputStream);
            OutputWriter = new PacketStreamWriter(outputStream);
        }

        #endregion

        #region Public Events
        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        public event EventHandler<ValueChangedEventArgs<StreamPacketHandlerState>> StreamPacketHandlerStateChanged;

        #endregion

        #region Public Properties
        public PacketStreamReader InputReader { get; private set; }
        public PacketStreamWriter OutputWriter { get; private set; }
        /// <summary>
        /// True while the gate slot is free. It also reads false for the brief moment the receive
        /// loop itself holds the slot between its Wait and Release.
        /// </summary>
        public bool IsReceiving => _isReceivingResetEvent.CurrentCount > 0;

        /// <summary>
        /// Reads zero before the first start and after the handle loop has ended and cleared the
        /// channel.
        /// </summary>
        public int IncomingPacketsCount => _incomingPackets?.Reader.Count ?? 0;
        public int OutgoingPacketsCount => _outgoingPackets?.Reader.Count ?? 0;

        public StreamPacketHandlerState State
        {
            get => _state;
            // Raises StreamPacketHandlerStateChanged only when the value really changes. It raises
            // it on whichever thread sets it, which may be a background loop setting Error.
            private set
            {
                StreamPacketHandlerState oldValue = _state;
                _state = value;
                OnStreamPacketHandlerStateChanged(oldValue, value);
            }
        }

        public ConnectionStatistics Statistics { get; } = new ConnectionStatistics();
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the channels, token sources and the three loops, then waits up to one second for
        /// each loop to signal that it has started. It returns a bit mask of the loops already
        /// faulted at that point, where zero counts as a successful start.
        /// </summary>
        private async Task<int> InitializeAsync()
        {
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Initializing PacketConnection");

            int errors = 0;

            // Both channels hold up to 10,000 packets and are declared single producer, single
            // consumer. With the default full mode, a writer calling WriteAsync waits for room
            // instead of dropping the packet.
            _incomingPackets = Channel.CreateBounded<Packet>(new BoundedChannelOptions(10_000)
            {
                SingleWriter = true,
                SingleReader = true
            });

            _outgoingPackets = Channel.CreateBounded<Packet>(new BoundedChannelOptions(10_000)
            {
                SingleWriter = true,
                SingleReader = true
            });

            _receiveTaskCancellationTokenSource = new CancellationTokenSource();
            _handleTaskCancellationTokenSource = new CancellationTokenSource();
            _sendQueueTaskCancellationTokenSource = new CancellationTokenSource();

            // Each loop releases its semaphore as its first real step, so the start wait below can
            // end early instead of running to its one-second limit.
            SemaphoreSlim receiveTaskHasStartedResetEventSlim = new SemaphoreSlim(0, 1);
            SemaphoreSlim handleTaskHasStartedResetEventSlim = new SemaphoreSlim(0, 1);
            SemaphoreSlim sendQueueTaskHasStartedResetEventSlim = new SemaphoreSlim(0, 1);

            // Note: These Task.Factory variants create long running tasks, that don't get allocated
            // a managed thread from the thread pool, and don't risk being blocked by non cooperative code.
            _receiveTask = Task.Factory.StartNew(async () =>
            {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                    Log.Write(LogLevel.Verbose, "Start receive task");

                receiveTaskHasStartedResetEventSlim.Release();

                // The matching state is kept outside the try, so a TimeoutException does not reset
                // it. A timeout in the middle of the prefix resumes the partial match, and a
                // timeout after the prefix goes straight back to ReadPacket.
                bool waitingForStartPacket = true;
                int receivePacketCounter = 0;
                int resetStartBytesCounter = 0;

                while (_shouldBeRunning)
                {
                    try
                    {
                        // Wait followed by Release passes straight through while the gate is free,
                        // and blocks here while PauseReceive holds the slot.
                        _isReceivingResetEvent.Wait();
                        _isReceivingResetEvent.Release();

                        if (Log.CheckLogLevel(LogLevel.Trace))
                            Log.Write(LogLevel.Trace, "Waiting for start bytes");

                        while (waitingForStartPacket)
                        {
                            DateTime startTime = DateTime.UtcNow;

                            byte readByte = InputReader.ReadByte();
                            // Prefix bytes are counted here one at a time, which is why the later
                            // byte total adds only the header and the data.
                            Statistics.IncrementBytesReceived(1);

                            if (Log.CheckLogLevel(LogLevel.Trace))
                                Log.Write(LogLevel.Trace, "ReadByte: {0}", readByte);

                            // Example with a three-byte prefix A B C and input A B A B C. A and B
                            // advance the index to 2. The second A does not match C but equals the
                            // first byte, so the index restarts at 1. Then B and C bring it to 3
                            // and the prefix is complete.
                            if (readByte == Packet.PacketPrefixPattern[receivePacketCounter])
                            {
                                if (++receivePacketCounter == Packet.PacketPrefixPattern.Length)
                                {
                                    waitingForStartPacket = false;
                                    receivePacketCounter = 0;

                                    resetStartBytesCounter = 0;

                                    if (Log.CheckLogLevel(LogLevel.Trace))
                                        Log.Write(LogLevel.Trace, "Received start bytes pattern");
                                }
                            }
                            else if (readByte == Packet.PacketPrefixPattern[0])
                                receivePacketCounter = 1;
                            else
                            {
                                receivePacketCounter = 0;
                                if (Log.CheckLogLevel(LogLevel.Trace))
                                    Log.Write(LogLevel.Trace, "Reset start bytes counter. Number of bytes: {0}", ++resetStartBytesCounter);
                            }
                        }

                        DateTime packetStartTime = DateTime.UtcNow;
                        // If ReadPacket returns null, this counts as a length error and the loop
                        // goes back to scanning for a prefix.
                        Packet incomingPacket = InputReader.ReadPacket();

                        if (incomingPacket == null)
                        {
                            Statistics.IncrementPacketLengthErrors();
                            waitingForStartPacket = true;
                            continue;
                        }

                        // A packet that arrived but took more than ReceiveTimeoutMilliseconds to
                        // read is thrown away without touching any counter.
                        if ((DateTime.UtcNow - packetStartTime).TotalMilliseconds > ReceiveTimeoutMilliseconds)
                        {
                            waitingForStartPacket = true;
                            continue;
                        }

                        Statistics.IncrementBytesReceived(incomingPacket.Data.Length + PacketHeader.HeaderLength);

                        PacketStatistics packetStatistics = null;

                        // Reserved source addresses get no per-node statistics. For a new source a
                        // fresh entry is added. If another thread added one first, TryAdd fails
                        // and packetStatistics stays null, so this packet is not counted for that
                        // node.
                        if (!ReservedAddresses.CheckIfAddressReserved(incomingPacket.Header.Source) &&
                            !Statistics.NetworkNodesStatistics.TryGetValue(incomingPacket.Header.Source, out packetStatistics))
                        {
                            var newPacketStatistics = new PacketStatistics();
                            var added = Statistics.NetworkNodesStatistics.TryAdd(incomingPacket.Header.Source, newPacketStatistics);
                            packetStatistics = added ? newPacketStatistics : packetStatistics;
                        }

                        if (packetStatistics != null)
                        {
                            packetStatistics.LastPacketReceived = incomingPacket.ReceivedTime;
                            packetStatistics.IncrementPacketsReceived();
                            // Per-node byte counts include the prefix, unlike the overall count
                            // above, because the prefix bytes were already counted one by one
                            // there.
                            packetStatistics.IncrementBytesReceived(Packet.PacketPrefixPattern.Length + incomingPacket.Data.Length + PacketHeader.HeaderLength);
                        }

                        if (Log.CheckLogLevel(LogLevel.Trace))
                            Log.Write(LogLevel.Trace, "Adding packet from {0} to channel, _incomingPackets.Reader.Count: {1}", incomingPacket.Header.Source, _incomingPackets.Reader.Count);

                        // Waits while the channel holds 10,000 packets, so a slow handle loop
                        // stalls reading from the stream. If the channel has already been
                        // completed, this throws and ends up in the general catch below.
                        await _incomingPackets.Writer.WriteAsync(incomingPacket).ConfigureAwait(false);

                        waitingForStartPacket = true;
                    }
                    catch (TimeoutException te)
                    {
                        // A timeout is only logged, and the loop carries on with the matching
                        // state it had.
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                            Log.Write(LogLevel.Verbose, "Timeout exception when reading packet: {0}", te.Message);
                    }
                    catch (EndOfStreamException)
                    {
                        // End of stream ends the loop normally. That completes the incoming
                        // channel and lets the handle loop run its stream cleanup.
                        break;
                    }
                    catch (Exception exc)
                    {
                        // Any other failure disposes the reader and completes both channels, so
                        // the handle and send loops end as well. Error is reported only if Stop
                        // has not already cleared _shouldBeRunning.
                        InputReader?.Dispose();
                        _incomingPackets?.Writer.Complete();
                        _outgoingPackets?.Writer.Complete();
                        if (_shouldBeRunning && Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Lost connection (receive task)");
                            Log.Write(LogLevel.Error, "EXCEPTION: {0}", exc.Message);
                            Log.Write(LogLevel.Error, "STACKTRACE: {0}", exc.StackTrace);
                        }
                        if (_shouldBeRunning)
                            State = StreamPacketHandlerState.Error;
                        return;
                    }
                }

                // Completing the writer lets the handle loop's enumeration end once the packets
                // still queued have been consumed.
                _incomingPackets?.Writer.Complete();

                if (Log.CheckLogLevel(LogLevel.Verbose))
                    Log.Write(LogLevel.Verbose, "Stop receive task");
            }, _receiveTaskCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            _handleTask = Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, "Start handle packet loop");

                    handleTaskHasStartedResetEventSlim.Release();

                    // Handle incoming packets.
                    DateTime lastLogTime = DateTime.UtcNow;
                    // The enumeration ends when the incoming writer is completed and drained. It
                    // throws into the outer catch when the receive token source is cancelled,
                    // which Stop does, and in that case Stop disposes the reader and writer
                    // itself. A null channel yields an empty sequence.
                    await foreach (Packet incomingPacket in _incomingPackets?.Reader.ReadAllAsync(_receiveTaskCancellationTokenSource.Token) ?? AsyncEnumerable.Empty<Packet>())
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace) && DateTime.UtcNow - lastLogTime > TimeSpan.FromSeconds(10))
                        {
                            Log.Write(LogLevel.Trace, "Incoming packet queue: {0}", _incomingPackets.Reader.Count);
                            lastLogTime = DateTime.UtcNow;
                        }

                        // Packets that fail the checksum are counted and logged, but they never
                        // reach listeners and never update the packet counters.
                        if (incomingPacket.CalculateChecksum() == incomingPacket.Header.Crc)
                        {
                            Statistics.LastPacketReceived = incomingPacket.ReceivedTime;
                            Statistics.IncrementPacketsReceived();

                            if (!ReservedAddresses.CheckIfAddressReserved(incomingPacket.Header.Destination))
                            {
                                // Counter tracking covers packets sent to non-reserved
                                // destinations. ApplicationData packets are left out when their
                                // payload is empty or starts with the byte 99.
                                if (incomingPacket.Header.PacketType != PacketType.ApplicationData ||
                                    (incomingPacket.Data.Length > 0 && incomingPacket.Data[0] != 99))
                                {
                                    if (PacketCounterReceived.TryGetValue(incomingPacket.Header.Source, out ushort lastReceivedPacketCount))
                                    {
                                        // The copy is a ushort, so incrementing it wraps: a last
                                        // counter of 65535 expects 0 next.
                                        ushort nextExpectedPacketCounter = lastReceivedPacketCount;
                                        ++nextExpectedPacketCounter;

                                        // The difference is computed in int, so a counter below
                                        // the expected one gives a negative value, which the wrap
                                        // branch below replaces.
                                        int packetLost = incomingPacket.Header.PacketCount - nextExpectedPacketCounter;

                                        if (packetLost != 0)
                                        {
                                            if (Log.CheckLogLevel(LogLevel.Verbose))
                                            {
                                                Log.Write(LogLevel.Verbose, "Packet lost calculation: Packet header: {0}, Last received: {1}, Next expected: {2}, Diff: {3}, Device address: {4}",
                                                    incomingPacket.Header.PacketCount,
                                                    lastReceivedPacketCount,
                                                    nextExpectedPacketCounter,
                                                    packetLost,
                                                    incomingPacket.Header.Source);
                                            }

                                            // Worked example: last counter 65534, received 1.
                                            // Expected is 65535, so this branch gives (65535 -
                                            // 65534) + 1 = 2, for the missing counters 65535 and
                                            // 0. A repeated counter also takes this branch: last
                                            // 10, received 10 gives 65525 + 10 = 65535.
                                            if (nextExpectedPacketCounter > incomingPacket.Header.PacketCount)
                                            {
                                                // Last received number was larger than current,
                                                // means that the counter wrapped and we have an overflow.
                                                // This can be caused if a packet has been lost that was
                                                // inside the wrap range, i.e between 65096-65535 for example.
                                                packetLost = (ushort.MaxValue - lastReceivedPacketCount) + incomingPacket.Header.PacketCount;

                                                if (Log.CheckLogLevel(LogLevel.Verbose))
                                                {
                                                    Log.Write(LogLevel.Verbose, "Packet lost calculation (wrap): Packet header: {0}, Last received: {1}, Next expected: {2}, Diff: {3}, Device address: {4}",
                                                        incomingPacket.Header.PacketCount,
                                                        lastReceivedPacketCount,
                                                        nextExpectedPacketCounter,
                                                        packetLost,
                                                        incomingPacket.Header.Source);
                                                }
                                            }
                                        }

                                        // Called for every tracked packet, adding zero when the
                                        // counter was the one expected. The per-node entry is
                                        // updated only if the receive loop created one for this
                                        // source.
                                        Statistics.IncrementPacketsLost(packetLost);
                                        if (Statistics.NetworkNodesStatistics.TryGetValue(incomingPacket.Header.Source, out PacketStatistics packetStatistics))
                                            packetStatistics.IncrementPacketsLost(packetLost);
                                    }

                                    // Stored after the loss check, so the first packet from a
                                    // source only seeds its entry and is never counted as a loss.
                                    PacketCounterReceived[incomingPacket.Header.Source] = incomingPacket.Header.PacketCount;
                                }
                            }

                            // The event runs synchronously on this loop, so a slow handler delays
                            // every packet queued behind it.
                            if (Log.CheckLogLevel(LogLevel.Trace))
                                Log.Write(LogLevel.Trace, "Packet from {0} read from channel.", incomingPacket.Header.Source);

                            // Notify packet handlers of incoming packets.
                            OnPacketReceived(incomingPacket);
                        }
                        else
                        {
                            Statistics.IncrementPacketCrcErrors();

                            if (Log.CheckLogLevel(LogLevel.Warning))
                                Log.Write(LogLevel.Warning, "Packet CRC mismatch");

                            if (Log.CheckLogLevel(LogLevel.Debug))
                                Log.Write(LogLevel.Debug, "Header: {0}", incomingPacket.Header.ToString());

                            if (Log.CheckLogLevel(LogLevel.Debug))
                                Log.Write(LogLevel.Debug, "Data:\n{0}\n", incomingPacket.Data.ToOutputString(true));
                        }
                    }

                    if (Log.CheckLogLevel(LogLevel.Verbose))
                        Log.Write(LogLevel.Verbose, "Quitted packet reader as foreach _incomingPackets.Reader ended!");

                    // From here on IncomingPacketsCount reads zero.
                    _incomingPackets = null;

                    // Cleanup streams.
                    try
                    {
                        InputReader?.Dispose();

                        // As InputReader.BaseStream and OutputWriter.BaseStream is sometimes the same object,
                        // we need to check that we don't close it twice (which might lead to exceptions..)
                        if (InputReader?.BaseStream != OutputWriter?.BaseStream)
                            OutputWriter?.Dispose();
                        // With both set to null, the later dispose calls in Stop do nothing
                        // because of the null-conditional operator.
                        InputReader = null;
                        OutputWriter = null;
                    }
                    catch (ObjectDisposedException ode)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Disconnected");
                            Log.Write(LogLevel.Error, "EXCEPTION: {0}", ode.Message);
                            Log.Write(LogLevel.Error, "STACKTRACE: {0}", ode.StackTrace);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Logged only while running. After Stop clears the flag, the cancellation it
                    // triggers ends the loop here without a log entry.
                    if (_shouldBeRunning && Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Packet handler has failed!");
                        Log.Write(LogLevel.Error, "EXCEPTION: {0}", exc.Message);
                        Log.Write(LogLevel.Error, "STACKTRACE: {0}", exc.StackTrace);
                    }
                }
            }, _handleTaskCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            _sendQueueTask = Task.Factory.StartNew(async () =>
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                    Log.Write(LogLevel.Debug, "Start outgoing packets loop");

                sendQueueTaskHasStartedResetEventSlim.Release();
                try
                {
                    // Ends once the channel is completed and drained. Only a COMException is
                    // handled here; any other exception, cancellation included, ends the task
                    // before the channel field is cleared.
                    await foreach (Packet outgoingPacket in _outgoingPackets?.Reader.ReadAllAsync(_sendQueueTaskCancellationTokenSource.Token) ?? AsyncEnumerable.Empty<Packet>())
                    {
                        OutputWriter?.Write(outgoingPacket);

                        // The byte total counts prefix, header and payload. Per-destination
                        // figures update only for nodes that already have an entry, because this
                        // loop never adds one.
                        int totalPacketLength = Packet.PacketPrefixPattern.Length + PacketHeader.HeaderLength + outgoingPacket.Data.Length;
                        Statistics.IncrementBytesSent(totalPacketLength);
                        Statistics.IncrementPacketsSent();
                        if (Statistics.NetworkNodesStatistics.TryGetValue(outgoingPacket.Header.Destination, out PacketStatistics packetStatistics))
                        {
                            packetStatistics.IncrementBytesSent(totalPacketLength);
                            packetStatistics.IncrementPacketsSent();
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Lost connection (send task)");
                        Log.Write(LogLevel.Error, "EXCEPTION: {0}", ce.Message);
                        Log.Write(LogLevel.Error, "STACKTRACE: {0}", ce.StackTrace);
                    }
                    // Error is set here whether or not Stop is in progress.
                    State = StreamPacketHandlerState.Error;
                }

                _outgoingPackets = null;
            }, _sendQueueTaskCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            // Wait for tasks to start, or be terminated with an exception.
            await receiveTaskHasStartedResetEventSlim.WaitAsync(1000);
            await handleTaskHasStartedResetEventSlim.WaitAsync(1000);
            await sendQueueTaskHasStartedResetEventSlim.WaitAsync(1000);

            // The semaphores are only needed for the start handshake and are disposed right after
            // it.
            receiveTaskHasStartedResetEventSlim.Dispose();
            handleTaskHasStartedResetEventSlim.Dispose();
            sendQueueTaskHasStartedResetEventSlim.Dispose();

            // The results of the timed waits are ignored, so a loop that neither started nor
            // faulted within the second still counts as a success. Each faulted loop adds its own
            // bit: receive and send faulted gives 1 + 4 = 5.
            if (_receiveTask?.IsFaulted == true)
                errors += 1;
            if (_handleTask?.IsFaulted == true)
                errors += 2;
            if (_sendQueueTask?.IsFaulted == true)
                errors += 4;

            // Awaiting Task.FromResult just returns errors.
            return await Task.FromResult(errors);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Called from the handle loop only for packets that pass the checksum; an override sees
        /// each such packet before the event is raised.
        /// </summary>
        protected virtual void OnPacketReceived(Packet packet)
        {
            PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet));
        }

        protected virtual void OnStreamPacketHandlerStateChanged(StreamPacketHandlerState oldState, StreamPacketHandlerState newState)
        {
            if (oldState != newState)
                StreamPacketHandlerStateChanged?.Invoke(this, new ValueChangedEventArgs<StreamPacketHandlerState>(oldState, newState));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Queues the packet without blocking. It drops the packet when the queue already holds 100
        /// or more, or when TryWrite is refused, as it is once the channel is completed. Before
        /// StartAsync, or after the send loop has ended, the channel is null and the packet is
        /// ignored without any discard being counted.
        /// </summary>
        public void SendPacket(Packet packet)
        {
            if (_outgoingPackets != null)
            {
                // TryWrite is attempted only when the count is below 100. Because of the
                // null-conditional operators, a channel cleared between the check above and this
                // line counts as a discard.
                bool shouldBeDiscarded = !( _outgoingPackets?.Reader.Count < 100 ) || ( _outgoingPackets?.Writer.TryWrite(packet) != true);

                // Discards are counted only for destinations that already have per-node
                // statistics.
                if(shouldBeDiscarded && Statistics.NetworkNodesStatistics.TryGetValue(packet.Header.Destination, out PacketStatistics stats))
                    stats.IncrementPacketsSentDiscarded();

                if(shouldBeDiscarded && Log.CheckLogLevel(LogLevel.Trace))
                    Log.Write(LogLevel.Trace, "Cannot send more packets. Outgoing queue full or complete?.");
            }
        }

        /// <summary>
        /// Wait(0) takes the slot without blocking, so pausing twice changes nothing. The receive
        /// loop stops before its next packet, not in the middle of one.
        /// </summary>
        public void PauseReceive()
        {
            _isReceivingResetEvent.Wait(0);
        }

        /// <summary>
        /// The gate has only one slot, so calling this without a matching pause makes SemaphoreSlim
        /// throw SemaphoreFullException.
        /// </summary>
        public void ResumeReceive()
        {
            _isReceivingResetEvent.Release();
        }

        /// <summary>
        /// Returns at once if already Running; otherwise it builds fresh loops. If any loop reports
        /// a fault, State stays Starting unless a loop has set Error itself.
        /// </summary>
        public async Task StartAsync()
        {
            if (State == StreamPacketHandlerState.Running)
                return;

            State = StreamPacketHandlerState.Starting;

            // The receive loop exits at once if this is still false when it starts.
            _shouldBeRunning = true;

            int startCheckStatus = await InitializeAsync();
            if (startCheckStatus == 0)
                State = StreamPacketHandlerState.Running;
        }

        /// <summary>
        /// Shuts down in send, receive, handle order, giving each loop up to 50 ms before its token
        /// source is cancelled. The wait does not throw on timeout, so a loop still busy is simply
        /// no longer referenced.
        /// </summary>
        public void Stop()
        {
            State = StreamPacketHandlerState.Stopping;

            _shouldBeRunning = false;

            // Completing the writer first lets the send loop drain the packets still queued within
            // its 50 ms, before cancellation.
            _outgoingPackets?.Writer.TryComplete();

            _sendQueueTask?.Wait(50);
            _sendQueueTaskCancellationTokenSource?.Cancel();
            _sendQueueTaskCancellationTokenSource?.Dispose();
            _sendQueueTask = null; _sendQueueTaskCancellationTokenSource = null;

            _receiveTask?.Wait(50);
            _receiveTaskCancellationTokenSource?.Cancel();
            _receiveTaskCancellationTokenSource?.Dispose();
            _receiveTask = null; _receiveTaskCancellationTokenSource = null;

            // If the receive loop then fails because of this disposal, it neither logs nor reports
            // Error, since _shouldBeRunning is already false.
            InputReader?.Dispose(); InputReader = null;
            OutputWriter?.Dispose(); OutputWriter = null;

            // Completing the incoming writer lets the handle loop finish, unless cancelling the
            // receive token above has already ended it.
            _incomingPackets?.Writer.TryComplete();

            _handleTask?.Wait(50);
            _handleTaskCancellationTokenSource?.Cancel();
            _handleTaskCancellationTokenSource?.Dispose();
            _handleTask = null; _handleTaskCancellationTokenSource = null;

            // Stopped is set even when a loop did not finish within its wait.
            State = StreamPacketHandlerState.Stopped;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Runs at most once, guarded by disposedValue. Stop has already nulled the tasks and token
        /// sources. The channel writers are completed again with TryComplete, which does not throw
        /// if they are already completed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();

                    _incomingPackets?.Writer.TryComplete();
                    _incomingPackets = null;

                    _outgoingPackets?.Writer.TryComplete();
                    _outgoingPackets = null;

                    _receiveTaskCancellationTokenSource?.Dispose();
                    _handleTaskCancellationTokenSource?.Dispose();
                    _sendQueueTaskCancellationTokenSource?.Dispose();

                    // After this, PauseReceive and ResumeReceive throw ObjectDisposedException.
                    _isReceivingResetEvent?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Hands out a sequence per destination starting at 0. The first call adds 0; each later
        /// call stores and returns the previous value plus one. The value wraps from 65535 to 0
        /// because ushort increment is unchecked by default.
        /// </summary>
        public ushort GetNextPacketSentCount(ushort destinationAddress)
        {
            return PacketCounterSent.AddOrUpdate(destinationAddress, 0, (key, count) => ++count);
        }

        /// <summary>
        /// No finalizer is declared here, so SuppressFinalize only affects a derived type that adds
        /// one.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
