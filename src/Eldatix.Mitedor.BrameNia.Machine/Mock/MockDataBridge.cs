/*
 * Simulates a machine behind the IDataBridge contract by keeping the from-machine signal area as
 * an array of 32-bit words and publishing a byte copy of it on a timer through BridgeDataReceived.
 * Packets the controller passes to Write are raised as BridgeDataWritten first. That event feeds
 * the multiplicator and aux observables and any pending acknowledged-action handshake. Write then
 * parses the packet to acknowledge actions, answer tool and mode requests and apply feed and speed
 * overrides. The Mock*Async methods pulse action type and value words into the area and clear them
 * again. Writes into the word array go through fromMachinePacketLock, because the timer callback,
 * Write and background tasks reach it from different threads.
 */
using Nito.AsyncEx;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    /// <summary>
    /// Signals are addressed by configured byte offsets divided by 4, so each signal occupies one
    /// 32-bit word, and an offset that is not a multiple of 4 falls into the word that contains it.
    /// </summary>
    public class MockDataBridge : IDataBridge, IDisposable
    {
        /// <summary>
        /// Starts at 0; the post-increment in UpdateFromMachineData gives each published packet a
        /// number one higher than the one before.
        /// </summary>
        private int sequenceNumber;
        /// <summary>
        /// Period of the publish timer in milliseconds; it also sets the per-tick position step and
        /// the fast-mode hold of 2 * interval.
        /// </summary>
        private readonly int FromMachineDataInterval;
        private readonly double BaseFeedRate;
        private readonly double BaseSpindleSpeed;
        /// <summary>
        /// True only when MachineData.ByteOrder is LittleEndian, and a missing MachineData counts
        /// as false. Signal words pass it to EnsureEndianness, while the header setters always pass
        /// false.
        /// </summary>
        private readonly bool isLittleEndian;

        // Flags to control mock data generation
        public bool IsFastModeEnabled { get; set; }
        /// <summary>
        /// When false, the timer keeps publishing the area as it stands, so only overrides, actions
        /// and SetFromMachinePacketBytes change it.
        /// </summary>
        public bool IsMockDataGenerationActive { get; set; }

        // Declare the BridgeDataWritten event
        public event EventHandler<BridgeDataWrittenEventArgs>? BridgeDataWritten;

        /// <summary>
        /// Raised with every packet of from-machine data.
        /// </summary>
        public event EventHandler<BridgeDataReceivedEventArgs>? BridgeDataReceived;

        // Method to raise the BridgeDataWritten event
        private void RaiseBridgeDataWritten(byte[] data)
        {
            // Handlers run synchronously on the thread calling Write, before Write parses the
            // packet, so handshakes and observables see each packet first.
            BridgeDataWritten?.Invoke(this, new BridgeDataWrittenEventArgs(data));
        }

        /// <summary>
        /// Set once by the constructor, which rejects null; the ! dereferences elsewhere rely on
        /// that.
        /// </summary>
        public IMachineConfiguration? Configuration { get; }
        public int ChannelIndex { get; private set; }
        /// <summary>
        /// Delay in milliseconds between the controller clearing an acknowledged action and this
        /// bridge clearing the matching acknowledgement word.
        /// </summary>
        private readonly int ActionExecutionTime;

        private readonly Lock fromMachinePacketLock = new Lock();     // protects fromMachinePacket
        /// <summary>
        /// Word i holds bytes 4i to 4i+3 of the from-machine area and is stored already passed
        /// through EnsureEndianness.
        /// </summary>
        private int[]? fromMachinePacket;
        /// <summary>
        /// Size in bytes from GetReadAreaSize. Each published packet has exactly this length, and
        /// so must the input to SetFromMachinePacketBytes.
        /// </summary>
        private int fromMachinePacketLength;
        private Timer? fromMachineDataTimer;
        private double actualFeed; // Current actual feed rate
        /// <summary>
        /// Together with feedOverrideApplied, it lets SetFeedOverride skip a raw value it has
        /// already applied.
        /// </summary>
        private int feedOverride; // Current FeedOverride value
        private bool feedOverrideApplied; // Whether feedOverride has been applied at least once
        private double positionDelta; // Delta used to update positions
        /// <summary>
        /// Location reported when a RequestActiveToolLocation arrives; changed only by
        /// MockToolChangeAsync and SetActiveTool.
        /// </summary>
        private int activeToolLocation;
        /// <summary>
        /// Keyed by configuration Index. Each entry keeps the last seen type and value of an
        /// acknowledged to-machine action, so Write reacts only when the type changes.
        /// </summary>
        private readonly Dictionary<int, ActionChannel> acknowledgedActionChannels;
        /// <summary>
        /// Same bookkeeping for plain to-machine actions, although Write only updates the entry for
        /// ChannelIndex.
        /// </summary>
        private readonly Dictionary<int, ActionChannel> actionChannels;
        /// <summary>
        /// Rotary axes reported as speed, keyed by configuration Index; GenerateMockData ramps them
        /// and SetSpeedOverride rescales them.
        /// </summary>
        private readonly Dictionary<int, SpeedChannel> speedChannels;
        private readonly List<PositionChannel> positionChannels;
        /// <summary>
        /// Bitmask with bit (index - 1) set for each axis that reports a position; it is sent as
        /// the value of PositionModeActive.
        /// </summary>
        private int ActivePositionMode;
        /// <summary>
        /// Shared by all speed channels and incremented once per channel per tick, so with two
        /// spindles it reaches 80 twice as fast, and a reversal by either channel resets it for
        /// both.
        /// </summary>
        private int counter;
        private Timer? fromMachineActionTimer;
        private bool disposed;

        /// <summary>
        /// A mock machine with the given configuration: it sends from-machine data every <paramref name="fromMachineDataInterval"/> ms,
        /// answers the actions written on channel <paramref name="channelIndex"/> and acknowledges actions after <paramref name="actionExecutionTime"/> ms.
        /// </summary>
        public MockDataBridge(IMachineConfiguration configuration, int fromMachineDataInterval, int channelIndex, double baseFeedRate, double baseSpindleSpeed, int actionExecutionTime)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            FromMachineDataInterval = fromMachineDataInterval;
            ChannelIndex = channelIndex;
            BaseFeedRate = baseFeedRate;
            BaseSpindleSpeed = baseSpindleSpeed;
            ActionExecutionTime = actionExecutionTime;
            isLittleEndian = configuration.MachineData?.ByteOrder == PlcCommunicationByteOrder.LittleEndian;
            acknowledgedActionChannels = new Dictionary<int, ActionChannel>();
            actionChannels = new Dictionary<int, ActionChannel>();
            speedChannels = new Dictionary<int, SpeedChannel>();
            positionChannels = new List<PositionChannel>();
            FeedMultiplicators = new Dictionary<int, IObservable<int>>();
            SpeedMultiplicators = new Dictionary<int, IObservable<int>>();
            AuxChannels = new Dictionary<int, IObservable<int>>();

            // Order matters: InitializeFromMachineData allocates the word array that
            // SetFeedOverride and SetSpeedOverride write into during InitializeMockDataGenerator,
            // and it also starts the publish timer.
            InitializeFromMachineData();
            InitializeMockDataGenerator();
            InitializeToMachineData();
            InitializeFromMachineActionGenerator();
            // Set only here; nothing in this class changes it afterwards.
            Status = DataBridgeStatus.Operational;
        }

        private void InitializeFromMachineData()
        {
            // The integer division leaves out any trailing bytes beyond a multiple of 4 from the
            // word array.
            fromMachinePacketLength = Configuration!.GetReadAreaSize();
            fromMachinePacket = new int[fromMachinePacketLength / 4];

            // Word 0 carries the interface version in its upper 16 bits and the manufacturer id in
            // its lower 16 bits, and word 1 carries the machine id; every other word starts at 0.
            SetInterfaceVersion(1, 2);
            SetManufacturerId(1);
            SetMachineId(0x4D6F636B);

            // A due time of 0 sends the first packet at once, then one every
            // FromMachineDataInterval ms on thread-pool threads; callbacks can overlap if one
            // takes longer than the interval.
            fromMachineDataTimer = new Timer(UpdateFromMachineData, null, 0, FromMachineDataInterval);
        }

        private void UpdateFromMachineData(object? state)
        {
            // Values are advanced before the copy, so the published packet already includes this
            // tick's step.
            if (IsMockDataGenerationActive)
            {
                GenerateMockData(null);
            }

            // A fresh array for each tick gives receivers a snapshot that later writes to the word
            // array cannot change.
            byte[] fromMachinePacketBytes = new byte[fromMachinePacketLength];
            using (fromMachinePacketLock.EnterScope())
            {
                Buffer.BlockCopy(fromMachinePacket!, 0, fromMachinePacketBytes, 0, fromMachinePacketLength);
            }

            // Invoked outside the lock, so slow handlers do not hold up writers.
            BridgeDataReceived?.Invoke(this, new BridgeDataReceivedEventArgs(sequenceNumber++, fromMachinePacketBytes, DateTime.UtcNow));
        }

        public void SetInterfaceVersion(byte major, byte minor)
        {
            using (fromMachinePacketLock.EnterScope())
            {
                // Keeps the lower half and replaces the upper half. For example, major 1 and minor
                // 2 on a word whose lower half is 0x0001 give 0x01020001 in host order before the
                // conversion back.
                fromMachinePacket![0] = ((fromMachinePacket[0].EnsureEndianness(false) & 0xFFFF) | (major << 24) | (minor << 16)).EnsureEndianness(false);
            }
        }

        public void SetManufacturerId(ushort id)
        {
            using (fromMachinePacketLock.EnterScope())
            {
                // The lower half is masked off before the id is OR-ed in, so the version bits
                // survive; each setter replaces only its own half of word 0.
                fromMachinePacket![0] = ((int)((fromMachinePacket[0].EnsureEndianness(false) & 0xFFFF0000) | id)).EnsureEndianness(false);
            }
        }

        public void SetMachineId(uint id)
        {
            using (fromMachinePacketLock.EnterScope())
            {
                // The whole 32-bit id goes into word 1, with the uint cast bit for bit to int.
                fromMachinePacket![1] = (int)id.EnsureEndianness(false);
            }
        }

        private void InitializeMockDataGenerator()
        {
            // Without a signal layout, no action, speed or position channels are built, and the
            // feed override state stays unset.
            if (Configuration?.SignalLayout == null)
            {
                return;
            }

            // The lock is held across the whole setup. SetFeedOverride(0) sets actualFeed to
            // BaseFeedRate, computes positionDelta and writes the actual-feed word, which
            // re-enters the lock on the same thread through SetFromMachineData.
            using (fromMachinePacketLock.EnterScope())
            {
                // Initialize ActionChannels from ToMachineAcknowledgedActionConfigurations
                SetFeedOverride(0);
                // One generator is shared by all linear axes, so their start points, ranges and
                // directions differ from one another.
                var commonRandom = new Random();

                foreach (var ackActionConfig in Configuration.SignalLayout.ToMachineAcknowledgedActionConfigurations)
                {
                    // Add throws if two configurations share an Index.
                    acknowledgedActionChannels.Add(ackActionConfig.Index, new ActionChannel(ackActionConfig.Index, ackActionConfig.AckMemoryOffset));
                }

                foreach (var actionConfig in Configuration.SignalLayout.ToMachineActionConfigurations)
                {
                    // Plain actions have no acknowledgement word, so 0 goes in the place of the
                    // acknowledgement offset.
                    actionChannels.Add(actionConfig.Index, new ActionChannel(actionConfig.Index, 0));
                }

                var spindleSpeedConfigs = Configuration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(config => config.OutputMode == PositionOrSpeedOutputMode.Speed && config.Type == AxisType.Rotary);

                foreach (var spindleConfig in spindleSpeedConfigs)
                {
                    // Initialize spindle with zero speed and its scaling parameters
                    speedChannels.Add(spindleConfig.Index, new SpeedChannel(spindleConfig.Index, 0, spindleConfig.Speed.ScalingGradient, spindleConfig.Speed.ScalingIntercept, spindleConfig.MemoryOffset));
                    // This writes a speed only if the channel's stored raw override differs from 0
                    // and a speed multiplicator with the same Index exists.
                    SetSpeedOverride(spindleConfig.Index, 0); // Set initial speed override to 0
                }

                // Initialize ActivePositionMode for 1-20
                ActivePositionMode = 0;

                // Create separate collections for Position, Speed, and Mode
                var positionIndices = Configuration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(c => c.OutputMode == PositionOrSpeedOutputMode.Position)
                    .Select(p => p.Index)
                    .OrderBy(p => p);

                var speedIndices = Configuration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(c => c.OutputMode == PositionOrSpeedOutputMode.Speed)
                    .Select(p => p.Index)
                    .OrderBy(p => p);

                var modeIndices = Configuration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(c => c.OutputMode == PositionOrSpeedOutputMode.Dual)
                    .Select(p => p.Index)
                    .OrderBy(p => p);

                // Set ActivePositionMode based on configurations
                foreach (var positionIndex in positionIndices)
                {
                    // Indices are 1-based, so index 1 sets bit 0. For example, position axes 1 and
                    // 2, dual axis 3 and speed axis 4 give 0b0111 = 7.
                    ActivePositionMode |= (1 << (positionIndex - 1));
                }

                foreach (var modeIndex in modeIndices)
                {
                    ActivePositionMode |= (1 << (modeIndex - 1));
                }

                foreach (var speedIndex in speedIndices)
                {
                    // Speed bits are cleared last, so an index listed both as position and as
                    // speed ends up as speed.
                    ActivePositionMode &= ~(1 << (speedIndex - 1));
                }

                var linearPositionConfigs = Configuration.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(config => config.OutputMode == PositionOrSpeedOutputMode.Position && config.Type == AxisType.Linear);

                // Only linear position axes move; rotary position axes and dual axes get no
                // PositionChannel.
                foreach (var positionConfig in linearPositionConfigs)
                {
                    // Generate random start and target positions
                    double start = commonRandom.NextDouble() * 100; // Example range
                    // start lies in [0, 100) and scale in [100, 200), so start never exceeds scale
                    // and the target falls between them; for example, start 30 and scale 150 give
                    // a target in [30, 150).
                    double scale = (1 + commonRandom.NextDouble()) * 100; // Maximum between 100 and 200
                    double targetPosition = start + commonRandom.NextDouble() * (scale - start); // Example range
                    // GenerateMockData flips this +1 or -1 each time the axis reaches a limit.
                    double direction = commonRandom.NextDouble() >= 0.5 ? 1 : -1; // Random direction

                    positionChannels.Add(new PositionChannel(positionConfig.MemoryOffset, targetPosition, start, scale, direction, positionConfig.Position.ScalingGradient, positionConfig.Position.ScalingIntercept));
                }
            }
        }

        public void SetActivePositionMode(int mode)
        {
            // Replaces the computed mask without taking the lock; the new value goes out with the
            // next PositionModeActive answer.
            ActivePositionMode = mode;
        }

        public void SetFromMachinePacketBytes(byte[] bytes)
        {
            // Validate input length
            if (bytes.Length != fromMachinePacketLength)
            {
                // The length must equal the read area size, so one copy replaces the whole area.
                throw new ArgumentException(
                       $"Input byte array length {bytes.Length} does not match expected length {fromMachinePacketLength}.", nameof(bytes));
            }

            // Copy the bytes into the fromMachinePacket array
            using (fromMachinePacketLock.EnterScope())
            {
                // While IsMockDataGenerationActive is true, generated channels overwrite their own
                // words again on the next tick.
                Buffer.BlockCopy(bytes, 0, fromMachinePacket!, 0, fromMachinePacketLength);
            }
        }

        private void GenerateMockData(object? state)
        {
            using (fromMachinePacketLock.EnterScope())
            {
                //  Generate and update ActualPosition values
                foreach (var posChannel in positionChannels.ToList())
                {
                    // positionDelta is the unsigned step per tick. For example, a feed of 1200 at
                    // a 100 ms interval gives 1200 / 600 = 2 per tick.
                    posChannel.Position += positionDelta * posChannel.Direction;
                    if (posChannel.Position >= posChannel.PositionMaximum)
                    {
                        posChannel.Direction = -posChannel.Direction;
                        // Overshoot is mirrored back into the range. With a maximum of 150,
                        // position 149 and step 2, the axis reaches 151, its direction flips and
                        // the position becomes 149.
                        posChannel.Position = posChannel.PositionMaximum - (posChannel.Position - posChannel.PositionMaximum);
                    }

                    else if (posChannel.Position <= posChannel.PositionMinimum)
                    {
                        posChannel.Direction = -posChannel.Direction;
                        posChannel.Position = posChannel.PositionMinimum + (posChannel.PositionMinimum - posChannel.Position);
                    }

                    // The channel's byte offset divided by 4 selects the word that is overwritten.
                    fromMachinePacket![posChannel.MemoryOffset / 4] = posChannel.GetRawValue().EnsureEndianness(isLittleEndian);
                }

                // Set values for dual mode actual channels
                var dualPositionConfigs = Configuration!.SignalLayout.FromMachineActualPositionOrSpeedConfigurations
                    .Where(x => x.OutputMode == PositionOrSpeedOutputMode.Dual);

                foreach (var dualConfig in dualPositionConfigs)
                {
                    var memoryOffset = dualConfig.MemoryOffset / 4;
                    // Dual-mode axes always report the fixed raw value 36000, whatever the feed.
                    fromMachinePacket![memoryOffset] = 36000;
                }

                // Update spindle speeds by ramping up and down
                foreach (var speedChannel in speedChannels.Values.ToList())
                {
                    // Stepping starts only once counter has passed 80. Each reversal sets counter
                    // back to 0, so the spindle holds its speed for about 80 increments, and
                    // nothing is written for the channel during that hold.
                    if (counter++ >= 80)
                    {
                        if (speedChannel.isIncreasing)
                        {
                            // Speed moves in steps of BaseSpindleSpeed / 20 between half and one
                            // and a half times the base. With a base of 1000, it climbs by 50
                            // until it reaches at least 1500, then falls by 50 until it reaches
                            // 500 or less.
                            if (speedChannel.Speed < BaseSpindleSpeed * 1.5)
                            {
                                speedChannel.Speed += BaseSpindleSpeed / 20; // Gradually increase speed
                            }
                            else
                            {
                                speedChannel.isIncreasing = false; // Change direction to decreasing
                                counter = 0;
                            }
                        }
                        else
                        {
                            if (speedChannel.Speed > BaseSpindleSpeed / 2)
                            {
                                speedChannel.Speed -= BaseSpindleSpeed / 20; // Gradually decrease speed
                            }
                            else
                            {
                                speedChannel.isIncreasing = true; // Change direction to increasing
                                counter = 0;
                            }
                        }
                        // Written only on ticks that step, not during the hold.
                        fromMachinePacket![speedChannel.MemoryOffset / 4] = speedChannel.GetRawValue().EnsureEndianness(isLittleEndian);
                    }
                }
            }
        }

        private void SetFeedOverride(int rawValue)
        {
            // Packets that repeat the applied override leave the feed, the step and the
            // actual-feed word untouched.
            if (feedOverrideApplied && rawValue == feedOverride)
            {
                return;
            }

            if (Configuration?.SignalLayout == null)
            {
                return;
            }

            // Both the to-machine multiplicator and the from-machine actual-feed signal for
            // ChannelIndex must exist. If either is missing, nothing is stored,
            // feedOverrideApplied stays false and the next call tries again.
            var outputFeedConfig = Configuration.SignalLayout.ToMachineFeedMultiplicatorConfigurations
                .Find(config => config.Index == ChannelIndex);

            var inputFeedConfig = Configuration.SignalLayout.FromMachineActualFeedConfigurations
                .Find(config => config.Index == ChannelIndex);

            if (outputFeedConfig != null && inputFeedConfig != null)
            {
                feedOverride = rawValue;
                feedOverrideApplied = true;
                // For example, ScaleFactor 1 with raw 20 gives 1 + 20/100 = 1.2, raw -50 gives
                // 0.5, and raw 0 keeps the base rate.
                double override_percentage = 1 + (rawValue / (outputFeedConfig.ScaleFactor * 100));
                actualFeed = BaseFeedRate * override_percentage;

                // Inverts the signal scaling value = raw * gradient + intercept; for example, a
                // feed of 1440 with intercept 0 and gradient 0.1 gives raw 14400.
                var newFeedValue = (int)Math.Round((actualFeed - inputFeedConfig.ScalingIntercept) / inputFeedConfig.ScalingGradient);
                SetFromMachineData(inputFeedConfig.MemoryOffset, newFeedValue);
                // 60000 / interval is the number of ticks per minute, so a feed counted per minute
                // becomes a step per tick.
                positionDelta = actualFeed / (60000.0 / FromMachineDataInterval); // Update position delta based on actual feed
            }
        }

        private void SetSpeedOverride(int spindleIndex, int rawValue)
        {
            // Spindle indices with no rotary speed channel are ignored.
            if (!speedChannels.TryGetValue(spindleIndex, out var speedChannel))
            {
                return;
            }

            // An unchanged raw value returns before the configuration lookup, so repeated packets
            // do nothing.
            if (speedChannel.SpeedOverrideRaw == rawValue) return;

            if (Configuration?.SignalLayout == null){
                return;
            }
            var speedOverrideConfig = Configuration.SignalLayout.ToMachineSpeedMultiplicatorConfigurations.Find(config => config.Index == spindleIndex);
            if (speedOverrideConfig is null) return;

            // The raw value is stored before the speed is computed. The new speed replaces the
            // ramped one outright, and GenerateMockData carries on ramping from it.
            speedChannel.SpeedOverrideRaw = rawValue;

            double overridePercentage = 1 + (rawValue / (speedOverrideConfig.ScaleFactor * 100));
            speedChannel.Speed = BaseSpindleSpeed * overridePercentage;

            // Update from-machine spindle actual speed
            SetFromMachineData(speedChannel.MemoryOffset, speedChannel.GetRawValue());
        }

        private void SetFromMachineData(int index, int value)
        {
            // index is a byte offset; a negative offset, or one whose word lies past the end of
            // the array, throws before the lock is taken.
            if (index < 0 || index / 4 >= fromMachinePacket!.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            using (fromMachinePacketLock.EnterScope())
            {
                // Callers that already hold the lock enter it again here on the same thread.
                fromMachinePacket[index / 4] = value.EnsureEndianness(isLittleEndian);
            }
        }

        private void InitializeFromMachineActionGenerator()
        {
            if (Configuration?.SignalLayout == null)
            {
                return;
            }

            // Only the acknowledged action configured for ChannelIndex is used; without one, both
            // offsets stay 0.
            var actionConfig = Configuration.SignalLayout.FromMachineAcknowledgedActionConfigurations.Find(a => (a.Index == ChannelIndex));
            if (actionConfig == null) { return; }

            // GenerateMockAction writes its type and value at these byte offsets.
            actionTypeIndex = actionConfig.TypeMemoryOffset;
            actionValueIndex = actionConfig.ValueMemoryOffset;
            actionStep = 0;
        }

        private int actionTypeIndex;
        private int actionValueIndex;
        /// <summary>
        /// Marked volatile because GenerateMockAction advances it from a thread-pool task.
        /// </summary>
        private volatile int actionStep = 0;
        /// <summary>
        /// The (type, value1, value2) tuples that GenerateMockAction cycles through; it needs at
        /// least one entry.
        /// </summary>
        private List<Tuple<int, int, int>>? mockActions;

        private void GenerateMockAction(object? state)
        {
            // The callback returns at once, and the sequence runs on a pool task.
            _ = Task.Run(async () =>
            {
                // Get the current action tuple based on actionStep
                var currentAction = mockActions![actionStep];

                // Each lock covers only synchronous writes; the awaits come between the locks, so
                // the timer can publish each intermediate state.
                using (fromMachinePacketLock.EnterScope())
                {
                    // Write the first value (type and value) directly
                    SetFromMachineData(actionTypeIndex, currentAction.Item1);
                    SetFromMachineData(actionValueIndex, currentAction.Item2);
                }
                // One cycle sends the type with Item2 for 200 ms, zeros for 4 s, then the type
                // with Item3 for 200 ms, and ends with zeros, about 4.4 s in total.
                await Task.Delay(200);

                // Reset the first pair to 0
                using (fromMachinePacketLock.EnterScope())
                {
                    SetFromMachineData(actionTypeIndex, 0);
                    SetFromMachineData(actionValueIndex, 0);
                }

                await Task.Delay(4000);
                // Write the second value (value2) directly
                using (fromMachinePacketLock.EnterScope())
                {
                    SetFromMachineData(actionTypeIndex, currentAction.Item1);
                    SetFromMachineData(actionValueIndex, currentAction.Item3);
                }

                await Task.Delay(200);
                // Reset the second pair to 0
                using (fromMachinePacketLock.EnterScope())
                {
                    SetFromMachineData(actionTypeIndex, 0);
                    SetFromMachineData(actionValueIndex, 0);
                }

                // Move to the next action in the list for the next cycle
                actionStep = ((actionStep + 1) % mockActions.Count);
            });
        }

        public async Task MockUnacknowledgedActionAsync(int actionType, int actionValue, int? sendChannel = null)
        {
            var channel = sendChannel ?? ChannelIndex;

            if (Configuration?.SignalLayout == null) return;

            // Uses the plain action layout of the chosen channel, which defaults to ChannelIndex;
            // an unknown channel returns without writing anything.
            var actionConfig = Configuration.SignalLayout.FromMachineActionConfigurations.Find(a => a.Index == channel);

            if (actionConfig == null) return;

            var typeIndex = actionConfig.TypeMemoryOffset;
            var valueIndex = actionConfig.ValueMemoryOffset;

            // Write action to signal area
            using (fromMachinePacketLock.EnterScope())
            {
                SetFromMachineData(typeIndex, actionType);
                SetFromMachineData(valueIndex, actionValue);
            }

            // Fast mode holds the action for two publish intervals, which spans at least one timer
            // period; otherwise the protocol's ActionHoldTime applies.
            await Task.Delay(IsFastModeEnabled ? 2 * FromMachineDataInterval : Cpc1.ActionConstants.ActionHoldTime);

            using (fromMachinePacketLock.EnterScope())
            {
                SetFromMachineData(typeIndex, 0);
                SetFromMachineData(valueIndex, 0);
            }

            // The trailing wait keeps the zeros visible before a following call writes its action,
            // so receivers see separate actions.
            await Task.Delay(IsFastModeEnabled ? 2 * FromMachineDataInterval : Cpc1.ActionConstants.ActionResetTime);
        }

        public async Task MockAcknowledgedActionAsync(int actionType, int actionValue, int? sendChannel = null)
        {
            var channel = sendChannel ?? ChannelIndex;

            if (Configuration?.SignalLayout == null) return;

            // ackIndex is a byte offset into the packets the controller writes, not into the
            // from-machine word array.
            var actionConfig = Configuration.SignalLayout.FromMachineAcknowledgedActionConfigurations.Find(a => a.Index == channel);

            if (actionConfig == null) return;

            var typeIndex = actionConfig.TypeMemoryOffset;
            var valueIndex = actionConfig.ValueMemoryOffset;
            var ackIndex = actionConfig.AckMemoryOffset;

            // These flags are locals captured by CheckAck, so each call keeps its own handshake
            // state.
            bool isWaitingForAck = false;
            bool isWaitingForReset = false;

            using (fromMachinePacketLock.EnterScope())
            {
                SetFromMachineData(typeIndex, actionType);
                SetFromMachineData(valueIndex, actionValue);
            }

            isWaitingForAck = true;

            var resetEvent = new AsyncManualResetEvent();

            void CheckAck(object? sender, BridgeDataWrittenEventArgs args)
            {
                // Reads the acknowledgement from the bytes the controller has just passed to
                // Write.
                int ackValue = BitConverter.ToInt32(args.Data, ackIndex).EnsureEndianness(isLittleEndian);

                if (isWaitingForAck)
                {
                    // The action counts as acknowledged when the controller echoes its type or
                    // writes either of these two fixed codes; the type and value words are then
                    // cleared.
                    if (ackValue == actionType || ackValue == 0x60000001 || ackValue == 0x60000002)
                    {
                        isWaitingForAck = false;
                        isWaitingForReset = true;

                        // Reset action signal
                        using (fromMachinePacketLock.EnterScope())
                        {
                            SetFromMachineData(typeIndex, 0);
                            SetFromMachineData(valueIndex, 0);
                        }
                    }
                }
                else if (isWaitingForReset)
                {
                    // A zero acknowledgement after that completes the handshake: the handler
                    // removes itself and releases the waiting caller.
                    if (ackValue == 0)
                    {
                        BridgeDataWritten -= CheckAck;
                        resetEvent.Set();
                    }
                }
            }

            // Attached after the action is written, and runs on each later Write call.
            BridgeDataWritten += CheckAck;

            // There is no timeout: the task completes only after the controller has acknowledged
            // the action and then cleared the acknowledgement.
            await resetEvent.WaitAsync();
        }

        public async Task MockToolChangeAsync(int newToolLocation)
        {
            if (newToolLocation == activeToolLocation)
            {
                return;
            }

            // Stored before sending, so a RequestActiveToolLocation answered in the meantime
            // reports the new location.
            activeToolLocation = newToolLocation;

            await MockUnacknowledgedActionAsync(KnownActionConstants.ActiveToolLocation, newToolLocation);
        }

        public void SetActiveTool(int newActiveTool)
        {
            // Changes the reported location without sending an action, unlike MockToolChangeAsync.
            activeToolLocation = newActiveTool;
        }

        public Dictionary<int, IObservable<int>> FeedMultiplicators { get; }

        public Dictionary<int, IObservable<int>> SpeedMultiplicators { get; }

        public Dictionary<int, IObservable<int>> AuxChannels { get; }

        private void InitializeToMachineData()
        {
            // FromEventPattern attaches a handler per subscription, and only while it lasts. Each
            // observable therefore emits only for Write calls made after subscribing,
            // synchronously on the thread calling Write.
            var dataWrittenObservable = Observable.FromEventPattern<BridgeDataWrittenEventArgs>(
                                                                        e => BridgeDataWritten += e,
                                                                        e => BridgeDataWritten -= e)
                                                               .Select(p => p.EventArgs.Data);

            // Needs a non-null SignalLayout, and Add throws on a duplicate Index in any of these
            // lists.
            foreach(var feedChannelConfig in Configuration!.SignalLayout.ToMachineFeedMultiplicatorConfigurations)
            {
                FeedMultiplicators.Add(feedChannelConfig.Index, dataWrittenObservable
                    .Select(d => BitConverter.ToInt32(d, feedChannelConfig.MemoryOffset).EnsureEndianness(isLittleEndian)));
            }

            foreach(var speedChannelConfig in Configuration.SignalLayout.ToMachineSpeedMultiplicatorConfigurations)
            {
                SpeedMultiplicators.Add(speedChannelConfig.Index, dataWrittenObservable
                    .Select(d => BitConverter.ToInt32(d, speedChannelConfig.MemoryOffset).EnsureEndianness(isLittleEndian)));
            }

            foreach (var auxChannelConfig in Configuration.SignalLayout.ToMachineAuxConfigurations)
            {
                AuxChannels.Add(auxChannelConfig.Index, dataWrittenObservable
                    .Select(d => BitConverter.ToInt32(d, auxChannelConfig.MemoryOffset).EnsureEndianness(isLittleEndian)));
            }

        }

        public void Write(IList<byte> data)
        {
            byte[] dataBytes = data.ToArray();
            // Word i is built from bytes 4i to 4i+3 and converted by EnsureEndianness, matching
            // how configured byte offsets map to words.
            int[] toMachinePacket = [.. data.Chunk(4).Select(c => BitConverter.ToInt32(c).EnsureEndianness(isLittleEndian))];

            // Raised before parsing, so handshake handlers and observables see the packet before
            // the acknowledgements and overrides below change the from-machine area.
            RaiseBridgeDataWritten(dataBytes);

            // Queue up acknowledged action channels
            foreach (var ackActionConfig in Configuration!.SignalLayout.ToMachineAcknowledgedActionConfigurations)
            {
                if (acknowledgedActionChannels.TryGetValue(ackActionConfig.Index, out var ackActionChannel))
                {
                    var actionType = toMachinePacket[ackActionConfig.TypeMemoryOffset / 4];
                    var actionValue = toMachinePacket[ackActionConfig.ValueMemoryOffset / 4];

                    // Only a change of type does anything, so an action repeated in every packet
                    // is acknowledged once.
                    if (actionType != ackActionChannel.ActionType)
                    {
                        // For example, when the controller writes type 5, the acknowledgement word
                        // becomes 5 in the next published packet; when it later writes 0, that
                        // word is cleared ActionExecutionTime ms later on a pool task.
                        if (actionType == 0)
                        {
                            // Action finished, reset acknowledgement to 0
                            ackActionChannel.ActionType = actionType;
                            ackActionChannel.ActionValue = actionValue;
                            // Copied to a local so the delayed task clears the offset taken at
                            // this point.
                            var ackIndex = ackActionChannel.AckIndex;

                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(ActionExecutionTime);
                                SetFromMachineData(ackIndex, 0);
                            });
                        }
                        else
                        {
                            ackActionChannel.ActionType = actionType;
                            ackActionChannel.ActionValue = actionValue;

                            // Acknowledge the new action, set the index
                            SetFromMachineData(ackActionChannel.AckIndex, ackActionChannel.ActionType);
                        }
                    }
                }
            }

            foreach (var actionConfig in Configuration.SignalLayout.ToMachineActionConfigurations)
            {
                if (actionChannels.TryGetValue(actionConfig.Index, out var actionChannel))
                {
                    // Only the action channel for ChannelIndex is tracked; entries for other
                    // indices are skipped.
                    if (actionConfig.Index != ChannelIndex) continue;
                    var actionType = toMachinePacket[actionConfig.TypeMemoryOffset / 4];
                    var actionValue = toMachinePacket[actionConfig.ValueMemoryOffset / 4];

                    if (actionType != actionChannel.ActionType)
                    {
                        // Only a type change flags the channel; a new value with the same type is
                        // ignored.
                        isIncomingActionsChanged = true;
                        actionChannel.ActionType = actionType;
                        actionChannel.ActionValue = actionValue;
                    }
                }
            }

            // Acts only when the loop above flagged a type change.
            HandleIncomingActions();

            // Set Feed override for active channel
            var feedMultiplicatorConfig = Configuration.SignalLayout.ToMachineFeedMultiplicatorConfigurations.Find(config => config.Index == ChannelIndex);

            if (feedMultiplicatorConfig != null)
            {
                var feedOverrideRawValue = toMachinePacket[feedMultiplicatorConfig.MemoryOffset / 4];
                // The raw override word for ChannelIndex passes through even when unchanged, since
                // SetFeedOverride skips repeats itself.
                SetFeedOverride(feedOverrideRawValue);
            }

            // Set Speed override for packet
            var speedMultiplicatorConfigs = Configuration.SignalLayout.ToMachineSpeedMultiplicatorConfigurations;

            foreach (var speedMultiplicatorConfig in speedMultiplicatorConfigs)
            {
                var speedOverrideRawValue = toMachinePacket[speedMultiplicatorConfig.MemoryOffset / 4];
                // Each speed multiplicator is offered; SetSpeedOverride ignores spindles without a
                // speed channel and values that have not changed.
                SetSpeedOverride(speedMultiplicatorConfig.Index, speedOverrideRawValue);
            }
        }

        /// <summary>
        /// Write sets this when the ChannelIndex action type changes, and HandleIncomingActions
        /// clears it.
        /// </summary>
        private bool isIncomingActionsChanged;

        private void HandleIncomingActions()
        {
            if (!isIncomingActionsChanged) return; // Skip handling

            if (actionChannels.TryGetValue(ChannelIndex, out var actionChannel))
            {
                // Replies run on pool tasks, so Write returns without waiting out the hold and
                // reset times; activeToolLocation is read when the task runs.
                if (actionChannel.ActionType == KnownActionConstants.RequestActiveToolLocation)
                {
                    _ = Task.Run(async () =>
                    {
                        await MockUnacknowledgedActionAsync(KnownActionConstants.ActiveToolLocation, activeToolLocation);
                    });
                }

                // Replies with the current ActivePositionMode mask, including any value set
                // through SetActivePositionMode.
                if (actionChannel.ActionType == KnownActionConstants.RequestActiveMode)
                {
                    _ = Task.Run(async () =>
                    {
                        await MockUnacknowledgedActionAsync(KnownActionConstants.PositionModeActive, ActivePositionMode);
                    });
                }
            }

            // Cleared even when the new type is neither known request.
            isIncomingActionsChanged = false;
        }

        public DataBridgeStatus Status { get; private set; }

        /// <summary>
        /// Emits the status as it is when the property is read, then completes; it does not follow
        /// later changes.
        /// </summary>
        public IObservable<DataBridgeStatus> StatusObservable => Observable.Return(Status);

        public void Dispose()
        {
            // Dispose of managed resources.
            Dispose(true);
            // Suppress finalization since we are disposing manually.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Stops the publish timer, although a callback that is already running may
                    // still finish after this.
                    fromMachineDataTimer?.Dispose();
                    fromMachineDataTimer = null;

                    // Event subscribers and tasks already started are left as they are.
                    fromMachineActionTimer?.Dispose();
                    fromMachineActionTimer = null;
                }

                // Later calls to Dispose do nothing.
                disposed = true;
            }
        }
    }
}
