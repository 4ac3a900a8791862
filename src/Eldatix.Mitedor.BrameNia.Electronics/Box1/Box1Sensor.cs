/*
 * Wraps a sensor module with two accelerometers (three axes and two axes) and a thermometer. It
 * turns streaming packets into timestamped channel samples and picks, once per packet, which
 * accelerometer feeds X and Y. It also applies blob calibration and routes Box1 command responses.
 * Each raw channel passes through a SubtractConstant offset and then a LinearCombination; X and Y
 * are then chosen by InputSelectors, while Z comes straight from the first accelerometer.
 * SetUpForStreaming, which the constructor calls, builds the active channel list that
 * HandleStreaming uses to read packets and that is passed to the raw data split. Blob reads and
 * writes on firmware older than LegacyFirmwareVersion use common commands with 16-bit address
 * fields.
 */
using NuGet.Versioning;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Electronics.CommandHandlers;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box1;

public class Box1Sensor : SensorModuleType<Box1RawData, Box1StartStreamParameters>, IFirmwareUpdateIsp,
    IAccelerometerSource, ISensorSource, IBufferSampling, ITemperatureSource, IExpectedDevices, IToolIdentification,
    INeedAccelerometerCalibration
{
    /// <summary>
    /// Firmware versions strictly below this use the common GetBlob/SetBlob path in
    /// GetBlobBytesAsync and WriteBlobBytesAsync; a module with no known version uses the base
    /// path.
    /// </summary>
    public static readonly SemanticVersion LegacyFirmwareVersion = SemanticVersion.Parse("0.41.0");
    /// <summary>
    /// Flattened indexes into _accelerometerChannels of the channels enabled in
    /// StartStreamParameters, rebuilt by SetUpForStreaming; their order is the order in which
    /// channel blocks appear in a streaming packet.
    /// </summary>
    private int[] _activeAccelerometerChannelIndexes;
    /// <summary>
    /// All five channels of both accelerometers in one row: 0-2 belong to accelerometer 0 and 3-4
    /// to accelerometer 1. Sources and Offsets use the same numbering.
    /// </summary>
    private readonly SensorChannel[] _accelerometerChannels;
    private readonly ReadOnlyCollection<LinearCombination> Sources;
    private readonly ReadOnlyCollection<SubtractConstant> Offsets;
    /// <summary>
    /// Feeds IAccelerometerSource.X from Sources[0] or Sources[3], switched once per packet in
    /// HandleStreaming; ySelectorSource does the same for Y with Sources[1] and Sources[4].
    /// </summary>
    private readonly InputSelector<double> xSelectorSource;
    private readonly InputSelector<double> ySelectorSource;
    public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

    /// <summary>
    /// Static, so every instance shares this one read-only table through CompatibleDevices.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            { "156291", "Box1" },
            { "1", "Box1Old" }
        });

    public Box1Sensor(ISensorModule baseSensorModule) : base(baseSensorModule)
    {
        // Accelerometer 0 (x, y, z) and accelerometer 1 (x, y); each output combines the offset-corrected channels
        // of its accelerometer with the calibration (UpdateCalibrationValues), unity until then.
        NumberOfAccelerometerSensorChannels = [3, 2];
        Accelerometers = NumberOfAccelerometerSensorChannels.Select(count => new Accelerometer(count)).ToArray();
        _accelerometerChannels = Accelerometers.SelectMany(accelerometer => accelerometer.Channels).ToArray();
        // One offset stage per channel, starting at 0, so raw samples pass through unchanged until
        // UpdateCalibrationValues sets the constants.
        var offsets = _accelerometerChannels.Select(channel => new SubtractConstant(channel, 0)).ToArray();
        var sources = new List<LinearCombination>();
        var firstChannel = 0;
        foreach (var count in NumberOfAccelerometerSensorChannels)
        {
            for (var i = 0; i < count; i++)
            {
                // One weight per channel of this accelerometer plus one extra entry, with a 1 at
                // the output's own channel; for accelerometer 1's Y output this is [0, 1, 0] over
                // offsets[3..5].
                var constants = new double[count + 1];
                constants[i] = 1;
                sources.Add(new LinearCombination(constants, true, offsets[firstChannel..(firstChannel + count)]));
            }

            // Moves the slice start past this accelerometer, so the second pass combines channels
            // 3 and 4.
            firstChannel += count;
        }

        Offsets = offsets.AsReadOnly();
        Sources = sources.AsReadOnly();
        AccelerometerSelectorSource = new DataSource<int>();
        // Only accelerometer 0 has a Z channel, so X and Y get selectors while Z is bound directly
        // to Sources[2].
        xSelectorSource = new InputSelector<double>(Sources[0], Sources[3]);
        ySelectorSource = new InputSelector<double>(Sources[1], Sources[4]);
        TemperatureSensor = new Thermometer();
        temperatureSensorSources = [new TemperatureSensorSource(TemperatureSensor, TemperatureSensorPosition.PcbSurface)];
        Sensors.AddRange(Accelerometers);
        Sensors.Add(TemperatureSensor);
        // Runs with the default StartStreamParameters, so _activeAccelerometerChannelIndexes is
        // set before the first packet arrives.
        SetUpForStreaming();
    }

    public byte IspProtocol { get; }

    public override Box1StartStreamParameters StartStreamParameters { get; set; } = new Box1StartStreamParameters();

    /// <summary>
    /// Read from StartStreamParameters on each call, so assigning a new parameters object changes
    /// what callers see.
    /// </summary>
    double IAccelerometerSource.SampleRate => StartStreamParameters.SampleRate;

    int IAccelerometerSource.BufferSize => StartStreamParameters.BufferSize;

    double IBufferSampling.SampleRate => StartStreamParameters.SampleRate;

    int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;
    public Accelerometer[] Accelerometers { get; }
    public Thermometer TemperatureSensor { get; }
    ISingleDataSource<double> IAccelerometerSource.X => xSelectorSource;
    ISingleDataSource<double> IAccelerometerSource.Y => ySelectorSource;
    ISingleDataSource<double> IAccelerometerSource.Z => Sources[2];

    ISingleDataSource<double> IAccelerometerSource.GetXFromSensorIndex(int index)
    {
        // Valid indexes are 0 and 1, one per accelerometer.
        if (index is < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $@"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
        }

        var zeroBasedIndex = 0;
        // Adds up the channel counts of the earlier accelerometers to reach this one's first
        // output: index 0 gives Sources[0], index 1 gives 3, so Sources[3].
        for (var i = 0; i < index; i++)
        {
            zeroBasedIndex += NumberOfAccelerometerSensorChannels[i];
        }

        return Sources[zeroBasedIndex];
    }

    ISingleDataSource<double> IAccelerometerSource.GetYFromSensorIndex(int index)
    {
        if (index is < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $@"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
        }

        var zeroBasedIndex = 0;
        for (var i = 0; i < index; i++)
        {
            zeroBasedIndex += NumberOfAccelerometerSensorChannels[i];
        }

        // Y is the second output of an accelerometer: index 0 gives Sources[1], index 1 gives
        // Sources[4].
        zeroBasedIndex++;

        return Sources[zeroBasedIndex];
    }

    ISingleDataSource<double> IAccelerometerSource.GetZFromSensorIndex(int index)
    {
        if (index is < 0 || index >= NumberOfAccelerometerSensorChannels.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $@"The number must be in the range of available sensor indexes: 0-{NumberOfAccelerometerSensorChannels.Length - 1}");
        }

        var zeroBasedIndex = 0;
        for (var i = 0; i < index; i++)
        {
            zeroBasedIndex += NumberOfAccelerometerSensorChannels[i];
        }

        zeroBasedIndex += 2;
        // Accelerometer 1 has only two axes, so index 1 gives 3 + 2 = 5, which is past the five
        // sources, and null is returned; index 0 gives Sources[2].
        if (zeroBasedIndex < Sources.Count)
        {
            return Sources[zeroBasedIndex];
        }

        return null;
    }

    public int[] NumberOfAccelerometerSensorChannels { get; }

    // Output: int = Accelerometer Index (0: low G, 1: high G)
    private readonly DataSource<int> AccelerometerSelectorSource;
    /// <summary>
    /// HandleStreaming pushes 0 or 1 here for every packet, and both selectors are set from its
    /// Output.
    /// </summary>
    public ISingleDataSource<int> AccelerometerSelector => AccelerometerSelectorSource;
    private readonly List<TemperatureSensorSource> temperatureSensorSources;
    IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;

    IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources()
    {
        return temperatureSensorSources;
    }

    #region Handle commands

    /// <summary>
    /// Prepare for streaming
    /// </summary>
    public override void SetUpForStreaming()
    {
        // Batch configured accelerometer channels
        var accelerometerChannels = new List<int>();
        var totalChannelCount = 0;
        // Every flag is counted, enabled or not, so the indexes stay global: [[true, false, true],
        // [true, true]] gives [0, 2, 3, 4].
        for (var i = 0; i < StartStreamParameters.EnabledAccelerometerChannels.Length; i++)
        {
            for (var j = 0; j < StartStreamParameters.EnabledAccelerometerChannels[i].Length; j++)
            {
                if (StartStreamParameters.EnabledAccelerometerChannels[i][j])
                {
                    accelerometerChannels.Add(totalChannelCount);
                }

                totalChannelCount++;
            }
        }

        _activeAccelerometerChannelIndexes = accelerometerChannels.ToArray();

        // The split source receives the same array that GetRawDataSplitSourceParameters returns,
        // keeping it in step with the channels HandleStreaming fills.
        if (RawDataSourceSplitInstance is Box1RawDataSourceSplit box1RawDataSourceSplit)
        {
            box1RawDataSourceSplit.SetActiveChannelIndexes(_activeAccelerometerChannelIndexes);
        }
    }

    /// <summary>
    /// Handle the incoming data samples
    /// </summary>
    /// <param name="binaryReader"></param>
    /// <param name="packet"></param>
    public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
    {
        // The first four bytes are the packet time in milliseconds; each sample's timestamp is
        // counted back from it.
        TimeSpan currentTime = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());
        // One slot per channel. Slots of disabled channels stay null; the RMS step skips them, and
        // Box1RawData receives them as they are.
        var accelerometerChannelsSamples = new ushort[_accelerometerChannels.Length][];

        #region Accelerometer data

        // Set active accelerometer channels
        foreach (var activeChannelIndex in _activeAccelerometerChannelIndexes)
        {
            accelerometerChannelsSamples[activeChannelIndex] = new ushort[StartStreamParameters.BufferSize];
        }

        // The packet ends with three bytes: the temperature flag (1) and the temperature sample
        // (2). Samples are read only if more bytes than those three remain; otherwise the
        // allocated arrays stay all zeros.
        if (binaryReader.BaseStream.Length - (binaryReader.BaseStream.Position + 1 + 2) > 0)
        {
            // Samples are laid out channel by channel: all BufferSize values of the first active
            // channel, then the next, in the order of _activeAccelerometerChannelIndexes.
            for (var i = 0; i < _activeAccelerometerChannelIndexes.Length; i++)
            {
                var activeChannel = _activeAccelerometerChannelIndexes[i];
                for (var j = 0; j < StartStreamParameters.BufferSize; j++)
                {
                    var sample = binaryReader.ReadUInt16();
                    accelerometerChannelsSamples[activeChannel][j] = sample;
                }
            }
        }

        #endregion

        #region AccelerometerSelector data

        // Sums the per-channel RMS of the active channels only, since inactive slots are null.
        var rmsSum = accelerometerChannelsSamples
            .Where(arr => arr != null)
            .Select(CalculateRms)
            .Sum();

        // A sum above 80 pushes 1 into the selector, and anything up to and including 80 pushes 0;
        // when no samples were read, the sum is 0.
        if (rmsSum > 80)
        {
            AccelerometerSelectorSource.AddData(1);
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Box1: Selected high G accelerometer, RMS sum: {0}", rmsSum);
            }
        }
        else
        {
            AccelerometerSelectorSource.AddData(0);
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Box1: Selected low G accelerometer, RMS sum: {0}", rmsSum);
            }
        }

        // Both selectors get the same index, so X and Y always follow the same accelerometer. The
        // index is set before the samples below are added to the channels.
        xSelectorSource.SetSelectedIndex(xSelectorSource, AccelerometerSelector.Output);
        ySelectorSource.SetSelectedIndex(ySelectorSource, AccelerometerSelector.Output);

        #endregion

        #region Publish accelerometer data

        for (var sampleIndex = 0; sampleIndex < StartStreamParameters.BufferSize; sampleIndex++)
        {
            // Sample k is stamped (BufferSize - k) sample periods before the packet time: at 1000
            // Hz with BufferSize 10 and a packet time of 500 ms, sample 0 gets 490 ms and sample 9
            // gets 499 ms.
            var relativeTime = currentTime
                .Subtract(TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond / StartStreamParameters.SampleRate *
                                                              (StartStreamParameters.BufferSize - sampleIndex))))
                .Ticks;
            for (var i = 0; i < _activeAccelerometerChannelIndexes.Length; i++)
            {
                var activeIndex = _activeAccelerometerChannelIndexes[i];
                _accelerometerChannels[activeIndex].AddValue(
                    relativeTime,
                    accelerometerChannelsSamples[activeIndex][sampleIndex]
                );
            }
        }
        #endregion

        #region TemperatureSensor Data
        // Read after the accelerometer blocks, so the reads above must consume exactly the
        // packet's sample bytes for these fields to line up.
        byte temperatureCompensationFlag = binaryReader.ReadByte();
        ushort temperatureSample = binaryReader.ReadUInt16();
        TemperatureSensor.Channel.AddValue(currentTime.Ticks, temperatureSample);
        #endregion

        // Packets are forwarded only once the lazy raw data source has been created elsewhere;
        // checking IsValueCreated avoids creating it here.
        if (_rawDataSource.IsValueCreated)
        {
            _rawDataSource.Value.AddData(new Box1RawData(currentTime, accelerometerChannelsSamples, temperatureSample,
                    temperatureCompensationFlag), currentTime.Ticks, true);
        }
    }

    /// <summary>
    /// Calculate RMS
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    private static double CalculateRms(ushort[] input)
    {
        // Calculate average value
        var average = Calculations.Average(input);

        // Accumulates squared deviations from the mean, so the result is the RMS of the signal
        // with its average removed: for [10, 14] the mean is 12, the squares sum to 8, and the
        // result is sqrt(8 / 2) = 2.
        var temp = 0.0;
        // Iterate over the input, and increment it with square of (inp[count] - avg) 
        foreach (ushort t in input)
        {
            temp += Math.Pow(t - average, 2);
        }

        // Return the RMS value by dividing temp with the length of the passed array
        // And calculating its square root
        return Math.Sqrt(temp / input.Length);
    }

    /// <summary>
    /// Handle a specific command
    /// </summary>
    /// <param name="packet"></param>
    /// <param name="command"></param>
    /// <param name="binaryReader"></param>
    public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
    {
        switch ((Box1Command)command)
        {
            case Box1Command.GetInformation:
            {
                // The raw data returned in the information cmd must be fixed to 1500 bytes => the blob size of a box1 module,
                // if not the checksum can't be calculated...
                byte[] rawBytes = binaryReader.ReadBytes(1500);
                // The last two bytes of the 1500-byte block are the checksum, and the first 1498
                // bytes are passed on as the payload.
                ushort checkSum = BitConverter.ToUInt16(rawBytes, rawBytes.Length - 2);
                BaseSensorModule.HandleResponse(packet, checkSum, rawBytes.SubArray(0, rawBytes.Length - 2), 0);
                break;
            }

            case Box1Command.SetFilterCutOffFrequency:
            case Box1Command.SetBufferSize:
            case Box1Command.SetSamplingRate:
            case Box1Command.ResetLog:
            case Box1Command.SetCalibrationValues:
            case Box1Command.SetInformation:
            case Box1Command.SetGRange:
            case Box1Command.Set24BitMode:
            case Box1Command.PowerAdxl278:
            {
                // These set commands only return a confirmation, which the base module handles.
                BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                break;
            }

            case Box1Command.SetToolName:
            case Box1Command.GetToolName:
            case Box1Command.SetToolId:
            case Box1Command.GetToolId:
            {
                // Tool name and tool ID replies share one handler, which receives the command code
                // to tell them apart.
                ToolIdentificationCommandHandler.HandleToolIdentificationResponse(packet, command, binaryReader, BaseSensorModule);
                break;
            }
            
            case Box1Command.GetExpectedNumberOfConnectedDevices:
            case Box1Command.SetExpectedNumberOfConnectedDevices:
            {
                ExpectedDevicesCommandHandler.HandleExpectedDevicesResponse(packet, command, binaryReader, BaseSensorModule);
                break;
            }

            default:
            {
                // Codes not listed above are passed to HandleUnknownCommand.
                HandleUnknownCommand(packet, command, binaryReader);
                break;
            }
        }
    }

    /// <summary>
    /// Handle a specific notification
    /// </summary>
    /// <param name="packet"></param>
    /// <param name="notificationId"></param>
    /// <param name="binaryReader"></param>
    public override void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
    {
    }

    /// <summary>
    /// Send a specific command
    /// </summary>
    /// <param name="command"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    protected void SendCommand(Box1Command command, params byte[] data)
    {
        // Casts the Box1 command code to its byte and forwards it to the byte-based overload.
        SendCommand((byte)command, data);
    }

    /// <summary>
    /// Send a specific request
    /// </summary>
    /// <param name="command"></param>
    /// <param name="data"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    protected Task<ValueResponse<T>> SendRequestAsync<T>(Box1Command command, params byte[] data)
    {
        return SendRequestAsync<T>((byte)command, data);
    }

    #endregion

    #region Information commands

    /// <summary>
    /// Set the filter cutoff frequency
    /// </summary>
    /// <param name="frequency">New frequency</param>
    /// <returns>Response to the set filter frequency request</returns>
    public Task<ValueResponse<int>> SetFilterCutoffFrequencyAsync(ushort frequency)
    {
        // BitConverter turns the 16-bit frequency into two bytes in the machine's byte order.
        return SendRequestAsync<int>(Box1Command.SetFilterCutOffFrequency, BitConverter.GetBytes(frequency));
    }

    /// <summary>
    /// Set sample rate
    /// </summary>
    /// <param name="sampleRateFrequency"></param>
    /// <returns></returns>
    public Task<ValueResponse<int>> SetSampleRateAsync(double sampleRateFrequency)
    {
        // The rate is cast to ushort, which drops the fraction, so 1000.7 Hz is sent as 1000. Only
        // the request is sent; StartStreamParameters, which HandleStreaming uses for timestamps,
        // is not changed here.
        return SendRequestAsync<int>(Box1Command.SetSamplingRate,
            BitConverter.GetBytes((ushort)sampleRateFrequency));
    }

    /// <summary>
    /// Set buffersize (packet samples)
    /// </summary>
    /// <param name="packetSamples"></param>
    /// <returns></returns>
    public Task<ValueResponse<int>> SetBufferSizeAsync(ushort packetSamples)
    {
        // HandleStreaming reads StartStreamParameters.BufferSize samples per channel, and this
        // call only sends the request without updating that value.
        return SendRequestAsync<int>(
            Box1Command.SetBufferSize,
            BitConverter.GetBytes(packetSamples));
    }

    #endregion

    public override void UpdateCalibrationValues()
    {
        // Without any calibration entries nothing is changed, and the current constants stay in
        // place.
        if (BaseSensorModule.Blob.Container.Calibration is not null &&
            BaseSensorModule.Blob.Container.Calibration.Count > 0)
        {
            // Load accelerometer matrix for angled installation
            var matrixRotation = BaseSensorModule.Blob.Container.Calibration
                .Where(cs => (cs.CalibrationSensorTypeId ?? 0) == 0 && cs.CalibrationTypeId == 1)
                .FirstOrDefault()?.Calibration?.ToArray() ?? new double[3];

            //Load calibration values
            var calibration = BaseSensorModule.Blob.Container.Calibration
                .Where(cs => (cs.CalibrationSensorTypeId ?? 0) == 0 && cs.CalibrationTypeId == 0).FirstOrDefault()?.Calibration;
            // Without a type 0 calibration entry the method returns here, keeping the previous
            // constants.
            if (calibration is null)
            {
                return;
            }

            // Calculate accelerometer correction matrix

            var highRangeCorrected = CalibrationHelper.RotateMatrix(calibration.GetRange(0, 12).ToArray(), 3,
                matrixRotation[0], matrixRotation[1], matrixRotation[2]);
            var highRangeGainMatrix = highRangeCorrected.SubArray(0, 4);
            var highRangeOffsetMatrix = highRangeCorrected.SubArray(4, 4);
            var highRangeUnitMatrix = highRangeCorrected.SubArray(8, 4);

            // The three four-value slices become the constants of accelerometer 0's X, Y and Z
            // outputs, in that order.
            Sources[0].TrySetConstants(highRangeGainMatrix);
            Sources[1].TrySetConstants(highRangeOffsetMatrix);
            Sources[2].TrySetConstants(highRangeUnitMatrix);

            // Values 12-14 are subtracted from raw channels 0-2 before they are combined.
            Offsets[0].Constant = calibration[12];
            Offsets[1].Constant = calibration[13];
            Offsets[2].Constant = calibration[14];

            // Values 15-20 form two rows of three for accelerometer 1, and values 21-22 are its
            // channel offsets, so the list must hold at least 23 entries.
            var lowRangeCorrected = CalibrationHelper.RotateMatrix(calibration.GetRange(15, 6).ToArray(), 2,
                matrixRotation[0], matrixRotation[1], matrixRotation[2]);
            var lowRangeGainMatrix = lowRangeCorrected.SubArray(0, 3);
            var lowRangeOffsetMatrix = lowRangeCorrected.SubArray(3, 3);
            Sources[3].TrySetConstants(lowRangeGainMatrix);
            Sources[4].TrySetConstants(lowRangeOffsetMatrix);

            Offsets[3].Constant = calibration[21];
            Offsets[4].Constant = calibration[22];
        }
    }

    protected override object GetRawDataSplitSourceParameters()
    {
        // Returns the same array that SetUpForStreaming builds and hands to the split source.
        return _activeAccelerometerChannelIndexes;
    }

    public override Task<ValueResponse<IndexedSubArray<byte>>> GetBlobBytesAsync(uint address, uint length)
    {
        // Legacy path: BinaryWriter writes the address and length as 16-bit little-endian values,
        // so address 256 with length 32 gives the 4-byte payload 00 01 20 00.
        if (BaseSensorModule.Information.FirmwareVersion.Version != null &&
            BaseSensorModule.Information.FirmwareVersion.Version <
            LegacyFirmwareVersion)
        {
            // The using declaration disposes the writer when the block ends, after ToArray has
            // copied the bytes.
            using var bw = new BinaryWriter(new MemoryStream());
            bw.Write((ushort)address);
            bw.Write((ushort)length);
            return BaseSensorModule.SendCommonRequestAsync<IndexedSubArray<byte>>(CommonCommand.GetBlob,
                ((MemoryStream)bw.BaseStream).ToArray());
        }

        return base.GetBlobBytesAsync(address, length);
    }

    protected override Task<ValueResponse<int>> WriteBlobBytesAsync(IndexedSubArray<byte> bytesToWrite)
    {
        // Same legacy split as reading: the index and length as 16-bit values, followed by the
        // bytes themselves.
        if (BaseSensorModule.Information.FirmwareVersion.Version != null &&
            BaseSensorModule.Information.FirmwareVersion.Version < LegacyFirmwareVersion)
        {
            using var bw = new BinaryWriter(new MemoryStream());
            bw.Write((ushort)bytesToWrite.Index);
            bw.Write((ushort)bytesToWrite.SubArray.Length);
            bw.Write(bytesToWrite.SubArray);
            return BaseSensorModule.SendCommonRequestAsync<int>(CommonCommand.SetBlob,
                ((MemoryStream)bw.BaseStream).ToArray());
        }

        return base.WriteBlobBytesAsync(bytesToWrite);
    }

    public Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync()
    {
        // Expected-device and tool identification calls are delegated to the shared command
        // handlers, which send them through BaseSensorModule.
        return ExpectedDevicesCommandHandler.GetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule);
    }

    public Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(byte expectedNumberOfConnectedDevices)
    {
        return ExpectedDevicesCommandHandler.SetExpectedNumberOfConnectedDevicesAsync(BaseSensorModule, expectedNumberOfConnectedDevices);
    }

    public Task<ValueResponse<string>> GetToolIdAsync()
    {
        return ToolIdentificationCommandHandler.GetToolIdAsync(BaseSensorModule);
    }

    public Task<ValueResponse<int>> SetToolIdAsync(string toolId)
    {
        return ToolIdentificationCommandHandler.SetToolIdAsync(BaseSensorModule, toolId);
    }

    public Task<ValueResponse<string>> GetToolNameAsync()
    {
        return ToolIdentificationCommandHandler.GetToolNameAsync(BaseSensorModule);
    }

    public Task<ValueResponse<int>> SetToolNameAsync(string name)
    {
        return ToolIdentificationCommandHandler.SetToolNameAsync(BaseSensorModule, name);
    }

    // INeedAccelerometerCalibration
    IReadOnlyList<Accelerometer> INeedAccelerometerCalibration.Accelerometers => Accelerometers;
    /// <summary>
    /// Reports offset calibration as always needed for this module.
    /// </summary>
    bool INeedAccelerometerCalibration.IsOffsetCalibrationNeeded => true;
    IReadOnlyList<sbyte[]> INeedAccelerometerCalibration.References { get; }
}
