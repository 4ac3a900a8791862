/*
 * Connects one network node to request/response handling. SendRequestAsync numbers each request,
 * registers it in _requests, sends it and waits on its SemaphoreSlim, while HandleData parses
 * incoming packets and completes the matching request by id. Common commands are decoded here.
 * Other responses, notifications and data types go to SpecificSensorModule, which
 * InitializeSensorModuleAsync creates from the device type. A SemaphoreQueue caps the requests in
 * flight. On top of this sit streaming control, blob reading and saving (file-based for Jalvono
 * modules), snapshot creation and restore, and discovery of recordable sources by reflection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Versioning;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics;

public class SensorModule : ISensorModule
{
    private readonly NetworkNode networkNode;
    private DataSource<double[]> _testSignalDataSource;

    public SensorModule(NetworkNode networkNode)
    {
        this.networkNode = networkNode;
    }

    NetworkNode ISensorModule.NetworkNode => networkNode;

    FirmwareUpdateProcess ISensorModule.FWUpdateProcess { get; set; }

    public string Name { get => networkNode.Name; set => networkNode.Name = value; }

    public ushort NetworkAddress => networkNode.NetworkAddress;

    public bool IsRootNode => networkNode.IsRootNode;

    public SensorModuleInformation Information { get; private set; } = new SensorModuleInformation();

    public DateTime LastPacketReceived => networkNode.LastPacketReceived;

    public NetworkNodeState State => networkNode.State;

    public event EventHandler<StreamDataReceivedEventArgs> StreamDataReceived;

    public event EventHandler ConnectedDevicesUpdated;

    /// <summary>
    /// Created on first read; test signal packets that arrive before then are dropped.
    /// </summary>
    public ISingleDataSource<double[]> TestSignalDataSource => _testSignalDataSource ?? (_testSignalDataSource = new DataSource<double[]>());

    /// <summary>
    /// Set by StartStreamAsync and cleared by StopStreamAsync; IsLost only reports a loss while it
    /// is set.
    /// </summary>
    public bool ShouldStream { get; private set; }

    /// <summary>
    /// When set, HandleData offers each response to SpecificSensorModule.OverrideResponse first,
    /// and a true result skips the built-in parsing.
    /// </summary>
    public bool IsOverridingCommonCommandsResponseEnabled { get; set; }

    /// <summary>
    /// When set, SendCommonRequestAsync first asks SpecificSensorModule.OverrideRequestAsync and
    /// returns its response if it claims the request.
    /// </summary>
    public bool IsOverridingCommonCommandsRequestEnabled { get; set; }

    /// <summary>
    /// Stream packets are acknowledged while this is set, at most as often as
    /// ackMinimumTimeBeforeSend allows.
    /// </summary>
    public bool IsSendingAckOnStreamingEnabled { get; set; } = true;

    /// <summary>
    /// True while the last stream packet is younger than IsStreamingLastPacketCheckTime, which is
    /// two seconds unless changed through ISensorModule.
    /// </summary>
    public bool IsStreaming => PreciseDateTime.UtcNow - _lastStreamingPacketReceived < IsStreamingLastPacketCheckTime;

    /// <summary>
    /// With the default two-second check time, a module that should stream and has streamed before
    /// counts as lost after more than six seconds without a stream packet.
    /// </summary>
    public bool IsLost => ShouldStream // Should be streaming
        && _lastStreamingPacketReceived > DateTime.MinValue // Has at least received packet once before
        && (DateTime.UtcNow - _lastStreamingPacketReceived).TotalSeconds > IsStreamingLastPacketCheckTime.TotalSeconds * 3; // Hasn't received the last the x packets

    /// <summary>
    /// Pending requests by id. Whichever comes first, a response handler or the timeout in
    /// SendRequestAsync, removes the entry, so a late response is only logged.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, Request> _requests = new();
    /// <summary>
    /// Three slots are free at the start, so at most three requests wait for answers at once;
    /// further callers queue in arrival order.
    /// </summary>
    private readonly SemaphoreQueue _concurrentRequestsSemaphore = new(NumberOfConcurrentRequestsInitial, NumberOfConcurrentRequestsInitial);
    private const int NumberOfConcurrentRequestsInitial = 3;
    /// <summary>
    /// Created by the first WaitForResponseAsync and released after each handled response packet;
    /// responses before that are not counted.
    /// </summary>
    private SemaphoreQueue _responseSemaphoreQueue;
    /// <summary>
    /// Created by the first WaitForSpecificBytesAsync and released when an IapMode response matches
    /// _specificBytesToWaitFor.
    /// </summary>
    private SemaphoreQueue _specificBytesSemaphoreQueue;
    /// <summary>
    /// The bytes awaited after the first three bytes of an IapMode response; cleared on a match.
    /// </summary>
    private byte[] _specificBytesToWaitFor;

    /// <summary>
    /// Request timeout in milliseconds unless a caller passes another; also the wait limit of
    /// WaitForResponseAsync.
    /// </summary>
    public const int DefaultRequestTimeoutMilliseconds = 2000;

    /// <summary>
    /// Changes the limit of the live queue. Raising it admits queued requests at once; lowering it
    /// admits nobody until enough requests finish.
    /// </summary>
    public int NumberOfConcurrentRequests
    {
        get => _concurrentRequestsSemaphore.ConcurrentCount;
        set => _concurrentRequestsSemaphore.ConcurrentCount = value;
    }

    private ReadOnlyDictionary<ushort, int> _CrcNotifications;

    /// <summary>
    /// A read-only view of the live counts of CRC mismatch notifications, keyed by the address
    /// parsed from their text; it changes as notifications arrive.
    /// </summary>
    public ReadOnlyDictionary<ushort, int> CrcNotifications
    {
        get => _CrcNotifications ?? (_CrcNotifications = new ReadOnlyDictionary<ushort, int>(_crcNotificationDictionary));
    }
    private TimeSpan IsStreamingLastPacketCheckTime { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The node's client must be a BrameNiaNetworkClient; the direct cast throws otherwise.
    /// </summary>
    public BrameNiaNetworkClient BrameNiaClient => (BrameNiaNetworkClient)networkNode.Client;

    /// <summary>
    /// Set by InitializeSensorModuleAsync when it is still null and the device type is known. Many
    /// methods here call it without a null check, so it must be set before they run.
    /// </summary>
    public ISensorModuleType SpecificSensorModule { get; set; }

    bool ISensorModule.IsIspModeEnabled { get; set; }

    public BlobData Blob { get; } = new();

    TimeSpan ISensorModule.IsStreamingLastPacketCheckTime { get => IsStreamingLastPacketCheckTime; set => IsStreamingLastPacketCheckTime = value; }

    private DateTime _lastStreamingPacketReceived = DateTime.MinValue;
    private readonly ConcurrentDictionary<ushort, int> _crcNotificationDictionary = new();
    /// <summary>
    /// Next request id. The post-increment under _requestIdLock wraps from 65535 to 0 in the
    /// default unchecked context.
    /// </summary>
    private ushort _lastRequestId;
    private readonly object _requestIdLock = new();

    // Snippet to reduce equally distributed request response times in spike streams
    private DateTime lastAckSent = DateTime.MinValue;
    /// <summary>
    /// An ack is only sent when more than 500 ms have passed since the last one. With stream
    /// packets every 100 ms, about every sixth packet is acknowledged. A null value would
    /// acknowledge every packet.
    /// </summary>
    private readonly TimeSpan? ackMinimumTimeBeforeSend = TimeSpan.FromMilliseconds(500);

    void ISensorModule.HandleResponse<T>(Packet packet, ushort requestId, T requestValue, int error)
    {
        HandleResponse(packet, requestId, requestValue, error);
    }

    /// <summary>
    /// Completes a pending request. TryRemove takes it out of _requests, so a second response with
    /// the same id finds nothing. The response and its round-trip time become ReceivedResponse, and
    /// releasing Waiter wakes the SendRequestAsync call. The response must be stored before the
    /// release, because the sender reads it as soon as it wakes.
    /// </summary>
    private void HandleResponse<T>(Packet packet, ushort requestId, T requestValue, int error)
    {
        if (_requests.TryRemove(requestId, out var request))
        {
            var receivedTime = packet.ReceivedTime;
            var responseTime = receivedTime - request.SentTime;

            var response = new ValueResponse<T>
            {
                SentRequest = request,
                ResponseTime = responseTime,
                ReceivedTime = receivedTime,
                ReceivedPacket = packet,
                Value = requestValue,
                Error = error,
            };

            request.ReceivedResponse = response;

            if (Log.CurrentLogLevel == LogLevel.Trace)
            {
                Log.Write(LogLevel.Trace, "Request wait state before set: {0}", request.Waiter.CurrentCount);
            }
            
            request.Waiter.Release();
            
            if (Log.CurrentLogLevel == LogLevel.Trace)
            {
                Log.Write(LogLevel.Trace, "Request wait state after set: {0}", request.Waiter.CurrentCount);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Response from {0}: {1}ms, RequestID: {2}", packet.Header.Source, responseTime.TotalMilliseconds.ToString("F3"), requestId);
            }
        }
        else if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "RequestID {0} from address {1} not found. Request value: {2}", requestId, packet.Header.Source, requestValue);
        }
    }

    void ISensorModule.HandleFirstResponse<T>(Packet packet, T requestValue, int error)
    {
        // Matches a pending request by comparing the command byte it sent with packet.Data[1], the
        // byte after the data type, instead of by request id. The first match found is completed.
        var firstPair = _requests.FirstOrDefault(kv => kv.Value.SentData[0] == packet.Data[1]);
        if (firstPair.Value == null)
        {
            return;
        }

        var requestId = firstPair.Key;
        if (_requests.TryRemove(requestId, out var request))
        {
            var receivedTime = packet.ReceivedTime;
            var responseTime = receivedTime - request.SentTime;

            var response = new ValueResponse<T>
            {
                SentRequest = request,
                ResponseTime = responseTime,
                ReceivedTime = receivedTime,
                ReceivedPacket = packet,
                Value = requestValue,
                Error = error,
            };

            request.ReceivedResponse = response;

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Request wait state before set: {0}, RequestID: {1}, Address: {2}", request.Waiter.CurrentCount, requestId, packet.Header.Source);
            }
            
            request.Waiter.Release();
            
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Request wait state after set: {0}, RequestID: {1}, Address: {2}", request.Waiter.CurrentCount, requestId, packet.Header.Source);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Response from {0}: {1}ms, RequestID: {2}", packet.Header.Source, responseTime.TotalMilliseconds.ToString("F3"), requestId);
            }
        }
        else if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "RequestID {0} from address {1} not found", requestId, packet.Header.Source);
        }
    }

    /// <summary>
    /// Completes a pending request with a plain Response that has no value;
    /// SendRequestAsync&lt;T&gt; then wraps it in a ValueResponse&lt;T&gt; holding the default
    /// value. The unknown-command path calls it with error -1, so those requests end unsuccessful.
    /// </summary>
    public void HandleErrorResponse(Packet packet, ushort requestId, int error, string errorDescription = null)
    {
        if (_requests.TryRemove(requestId, out var request))
        {
            var receivedTime = packet.ReceivedTime;
            var responseTime = receivedTime - request.SentTime;

            var response = new Response
            {
                SentRequest = request,
                ResponseTime = responseTime,
                ReceivedTime = receivedTime,
                ReceivedPacket = packet,
                Error = error,
                ErrorDescription = errorDescription
            };

            request.ReceivedResponse = response;

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Request (error response) wait state before set: {0}, RequestID: {1}, Address: {2}", request.Waiter.CurrentCount, requestId, packet.Header.Source);
            }
            
            request.Waiter.Release();
            
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Request (error response) wait state after set: {0}, RequestID: {1}, Address: {2}", request.Waiter.CurrentCount, requestId, packet.Header.Source);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Response (error response) from {0}: {1}ms, RequestID: {2}", packet.Header.Source, responseTime.TotalMilliseconds.ToString("F3"), requestId);
            }
        }
        else if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "RequestID {0} from address {1} not found", requestId, packet.Header.Source);
        }
    }

    /// <summary>
    /// The first data byte selects the packet kind, and each branch reads the rest of the packet in
    /// wire order. Responses end with a ushort request id that ties them to a pending request.
    /// </summary>
    void ISensorModule.HandleData(Packet packet)
    {
        using var binaryReader = new BinaryReader(new MemoryStream(packet.Data), Encoding.UTF8);

        var dataType = binaryReader.ReadByte();

        switch ((DataType)dataType)
        {
            case DataType.Stream:
                // Recorded before decoding, so IsStreaming and IsLost count the packet whatever
                // the decoder does with it.
                _lastStreamingPacketReceived = packet.ReceivedTime;
                SpecificSensorModule?.HandleStreaming(binaryReader, packet);
                if (IsSendingAckOnStreamingEnabled)
                {
                    if (ackMinimumTimeBeforeSend is not null)
                    {
                        if (DateTime.UtcNow - lastAckSent > ackMinimumTimeBeforeSend.Value)
                        {
                            lastAckSent = DateTime.UtcNow;
                            // The acknowledgement is a command response for the stream data type
                            // with one zero byte.
                            SendCommandResponse(dataType, new byte[1]);
                        }
                    }
                    else
                    {
                        SendCommandResponse(dataType, new byte[1]);
                    }
                }
                // Raised for every stream packet, whether acknowledged or not.
                OnStreamDataReceived(packet.ReceivedTime);
                break;

            case DataType.Response:
                // The byte after the data type is the command being answered.
                var responseCommandByte = binaryReader.ReadByte();
                var responseCommand = (CommonCommand)responseCommandByte;

                ushort requestId = 0;

                const int noError = 0;
                bool overridingResponse = false;

                if (IsOverridingCommonCommandsResponseEnabled)
                {
                    // A true result means the module-specific type consumed the response.
                    overridingResponse = SpecificSensorModule?.OverrideResponse(packet, binaryReader, responseCommand) ?? false;
                }

                if (overridingResponse)
                {
                    // This break leaves the outer switch, so an overridden response does not
                    // release _responseSemaphoreQueue either.
                    break;
                }

                switch (responseCommand)
                {
                    case CommonCommand.SetPeripheralIspMode:
                    {
                        HandleConfirmationResponse(packet, binaryReader);
                        break;
                    }
                    case CommonCommand.IapMode:
                        // Compares the data from index 3 on with _specificBytesToWaitFor. A packet
                        // of type, command, one more byte, then 0A 0B releases a wait for [0A,
                        // 0B]. Any other IapMode response completes its request as a confirmation.
                        if (CheckIfSpecificBytesReceived(3, packet.Data))
                        {
                            _specificBytesSemaphoreQueue?.Release();
                            _specificBytesToWaitFor = null;
                        }
                        else
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                        }
                        break;
                    case CommonCommand.SetBlob:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.GetBlob:
                        {
                            HandleGetBlobResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.GetDebugLog:
                        {
                            // The rest of the packet, up to 1500 bytes, is UTF-8 text followed by
                            // a ushort request id. With 10 bytes, bytes 0 to 7 are the text and
                            // bytes 8 and 9 are the id. With fewer than 2 bytes the request is
                            // left to time out; that break only leaves the inner switch.
                            var rawDebugLogResponse = binaryReader.ReadBytes(1500);
                            if (rawDebugLogResponse.Length < 2)
                            {
                                break;
                            }
                            var debugLogResponse = Encoding.UTF8.GetString(rawDebugLogResponse, 0, rawDebugLogResponse.Length - 2);
                            if (rawDebugLogResponse.Length > 0 && Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, "DebugLog from {0} ({3}): {2}----------------------------------------------------------{2}{1}{2}----------------------------------------------------------{2}", Name, debugLogResponse.Untabify(8), Environment.NewLine, NetworkAddress);
                            }
                            requestId = BitConverter.ToUInt16(rawDebugLogResponse, rawDebugLogResponse.Length - 2);

                            HandleResponse(packet, requestId, debugLogResponse, noError);
                            break;
                        }
                    case CommonCommand.GetInformation:
                        {
                            // Layout: a 16-byte GUID, a ushort hardware version, ushort major and
                            // minor numbers, 11 bytes of text parsed as a date, 8 bytes of text
                            // parsed as a time added to it, then the ushort request id.
                            var guid = binaryReader.ReadBytes(16);
                            var information = new SensorModuleInformation
                            {
                                GUID = new Guid(guid),
                                HardwareVersion = binaryReader.ReadUInt16()
                            };

                            var major = binaryReader.ReadUInt16();
                            var minor = binaryReader.ReadUInt16();

                            // The two numbers become the minor and patch parts of a version with
                            // major 0. InitializeSensorModuleAsync later replaces this version
                            // with the GetFirmwareVersion result when that request succeeds.
                            information.FirmwareVersion.Version = new SemanticVersion(0, major, minor);

                            var firmwareBuildTime = Encoding.UTF8.GetString(binaryReader.ReadBytes(11), 0, 11);
                            var firmwareBuildOffset = Encoding.UTF8.GetString(binaryReader.ReadBytes(8), 0, 8);
        
                            // BuildTime is only set when both texts parse; otherwise it keeps its
                            // default.
                            if (DateTime.TryParse(firmwareBuildTime, out var firmwareBuildTimeParsed) &&
                                TimeSpan.TryParse(firmwareBuildOffset, out var firmwareBuildOffsetParsed))
                            {
                                information.FirmwareVersion.BuildTime = firmwareBuildTimeParsed.Add(firmwareBuildOffsetParsed);
                            }
                            
                            if (Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, "{0}: Read information from Sensor module {0}:", NetworkAddress);
                                Log.Write(LogLevel.Information, "{0}: GUID: {1}", NetworkAddress, information.GUID);
                                Log.Write(LogLevel.Information, "{0}: Hardware version: {1}", NetworkAddress, information.HardwareVersion);
                                Log.Write(LogLevel.Information, "{0}: Firmware version: {1}_{2}", NetworkAddress, major, minor);
                            }

                            requestId = binaryReader.ReadUInt16();
                            HandleResponse(packet, requestId, information, noError);
                            break;
                        }
                    case CommonCommand.GetBlobInformation:
                        {
                            // Two uint32 sizes and one storage-type byte, then the request id.
                            var blobInformation = new BlobInformation
                            {
                                BlobSize = binaryReader.ReadUInt32(),
                                BlobBufferSize = binaryReader.ReadUInt32(),
                                StorageType = (BlobStorageType)binaryReader.ReadByte()
                            };

                            requestId = binaryReader.ReadUInt16();
                            HandleResponse(packet, requestId, blobInformation, noError);
                            break;
                        }
                    case CommonCommand.GetCpuClockSpeed:
                        {
                            // The uint32 is divided by 1000 with integer division, so 48000000
                            // becomes 48000.
                            var clockSpeed = (int)(binaryReader.ReadUInt32() / 1000);
                            requestId = binaryReader.ReadUInt16();
                            HandleResponse(packet, requestId, clockSpeed, noError);
                            break;
                        }
                    case CommonCommand.GetDeviceType:
                        {
                            // The uint32 becomes a decimal string such as "185000", the form used
                            // as key in CompatibleDevices and SensorModuleTypeIdMap.
                            var deviceType = binaryReader.ReadUInt32().ToString();
                            requestId = binaryReader.ReadUInt16();
                            HandleResponse(packet, requestId, deviceType, noError);
                            break;
                        }
                    case CommonCommand.GetBlobCrc:
                        {
                            var blobCrc = binaryReader.ReadUInt16();
                            requestId = binaryReader.ReadUInt16();
                            HandleResponse(packet, requestId, blobCrc, noError);
                            break;
                        }
                    case CommonCommand.EraseBlob:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.StartStream:
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Start stream response received on: {0}", NetworkAddress);
                        }
                        HandleConfirmationResponse(packet, binaryReader);
                        break;
                    case CommonCommand.StopStream:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.IspMode:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.TestSignal:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    case CommonCommand.GetFirmwareVersion:
                    {
                        // Layout: uint32 major, minor and patch, a zero-terminated UTF-8 release
                        // label, 11 bytes of date text, 8 bytes of time text, then the request id.
                        // The label loop keeps the zero byte, which TrimEnd removes. With no zero
                        // byte before the end of the packet, ReadByte throws EndOfStreamException.
                        var major = binaryReader.ReadUInt32();
                        var minor = binaryReader.ReadUInt32();
                        var patch = binaryReader.ReadUInt32();
                        var releaseLable = new List<byte>();
                        byte currentChar = 0;

                        do
                        {
                            currentChar = binaryReader.ReadByte();
                            releaseLable.Add(currentChar);
                        }
                        while (currentChar != 0);

                        var releaseLableBytes = releaseLable.ToArray();

                        var releaseLabelAsString = Encoding.UTF8.GetString(releaseLableBytes, 0, releaseLableBytes.Length).TrimEnd('\0');
                        var firmwareBuildTime = Encoding.UTF8.GetString(binaryReader.ReadBytes(11), 0, 11);
                        var firmwareBuildOffset = Encoding.UTF8.GetString(binaryReader.ReadBytes(8), 0, 8);
                        // Stays DateTime.MinValue when either text fails to parse; its text form
                        // becomes the version's metadata either way.
                        var firmwareBuildTime2 = DateTime.MinValue;
                        if (DateTime.TryParse(firmwareBuildTime, out var firmwareBuildTimeParsed) &&
                            TimeSpan.TryParse(firmwareBuildOffset, out var firmwareBuildOffsetParsed))
                        {
                            firmwareBuildTime2 = firmwareBuildTimeParsed.Add(firmwareBuildOffsetParsed);
                        }

                        var version = new SemanticVersion((int)major, (int)minor, (int)patch, releaseLabelAsString, firmwareBuildTime2.ToString());
                        var firmwareVersion = new FirmwareVersionInformation { Version = version, BuildTime = firmwareBuildTime2 };

                        requestId = binaryReader.ReadUInt16();
                        HandleResponse(packet, requestId, firmwareVersion, noError);
                        break;
                    }
                    case CommonCommand.Reboot:
                        {
                            HandleConfirmationResponse(packet, binaryReader);
                            break;
                        }
                    default:
                        // Commands not listed here are passed on with the raw command byte and the
                        // reader positioned after it.
                        SpecificSensorModule?.HandleSpecificCommandResponse(packet, responseCommandByte, binaryReader);
                        break;
                }

                // Releases one WaitForResponseAsync waiter for each response packet that reaches
                // this point.
                _responseSemaphoreQueue?.Release();
                break;

            case DataType.TestSignal:
                // Half the packet length with integer division, the type byte included. An 11-byte
                // packet gives 5 ushort values read after the type byte.
                var dataToRead = packet.Data.Length / 2;
                var dataPacket = new double[dataToRead];
                for (var i = 0; i < dataPacket.Length; i++)
                {
                    dataPacket[i] = (double)binaryReader.ReadUInt16();
                }

                // Dropped unless TestSignalDataSource has been read before.
                _testSignalDataSource?.AddData(dataPacket);
                break;

            // The module rejected a command. The byte after the type is that command, and the last
            // two of the remaining bytes are the request id.
            case DataType.UnknownCommand:
                var commandByte = binaryReader.ReadByte();
                var command = (CommonCommand)commandByte;
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Unknown command response from {0}: ({1}) {2}", NetworkAddress, command, packet.Data.ToOutputString());
                }
                var data = binaryReader.ReadBytes(1500);
                if (data.Length < 2)
                {
                    break;
                }
                requestId = BitConverter.ToUInt16(data, data.Length - 2);

                var overridingResponse2 = false;

                if (IsOverridingCommonCommandsResponseEnabled)
                {
                    overridingResponse2 = SpecificSensorModule?.OverrideResponse(packet, binaryReader, command, data, requestId) ?? false;
                }

                if (!overridingResponse2)
                {
                    // Completes the request with error -1 and the command byte as text, so the
                    // caller sees a failed response.
                    HandleErrorResponse(packet, requestId, -1, commandByte.ToString());
                }
                break;

            case DataType.Notification:
                var notificationCode = binaryReader.ReadUInt16();

                switch (notificationCode)
                {
                    case (ushort)NotificationCode.CrcMismatch:
                        {
                            var deferredbytes = binaryReader.ReadBytes(1500);
                            // Reads up to 1500 bytes of text and trims trailing zeros.
                            var notificationData = Encoding.UTF8.GetString(deferredbytes, 0, deferredbytes.Length).TrimEnd('\0');

                            // The first run of digits is taken as the sensor address; a text such
                            // as "node 37 crc" yields 37. With no digits, or a number above 65535,
                            // TryParse fails and nothing is counted.
                            var address = notificationData
                                            .SkipWhile(c => !char.IsDigit(c))
                                            .TakeWhile(char.IsDigit);
                            if (ushort.TryParse(new string(address.ToArray()), out var sensor))
                            {
                                // A known address has its count raised by one; a new address
                                // starts at 1.
                                if (_crcNotificationDictionary.TryGetValue(sensor, out var existingSensor))
                                {
                                    _crcNotificationDictionary[sensor] = existingSensor + 1;
                                }
                                else if (_crcNotificationDictionary.TryAdd(sensor, 1) && Log.CheckLogLevel(LogLevel.Debug))
                                {
                                    Log.Write(LogLevel.Debug, "Added first CRC error notification on {0} from {1}", NetworkAddress, sensor);
                                }
                            }

                            if(Log.CheckLogLevel(LogLevel.Debug))
                            {
                                Log.Write(LogLevel.Debug, deferredbytes.ToOutputString());
                            }

                            if (Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, "CRC mismatch notification from {0}: {1}", packet.Header.Source, notificationData);
                            }
                        }
                        break;
                    default:
                        // Other notification codes go to the module-specific type, with the reader
                        // positioned after the code.
                        SpecificSensorModule?.HandleSpecificNotification(packet, notificationCode, binaryReader);
                        break;
                }
                break;

            default:
                {
                    // Unknown data types go to the module-specific type together with the raw type
                    // byte.
                    SpecificSensorModule?.HandleSpecificCommand(packet, dataType, binaryReader);
                    break;
                }
        }
    }

    /// <summary>
    /// Reads a one-byte result, then takes the last two of the remaining bytes as the request id.
    /// The result is both value and error: 0 completes the request successfully with Value 0, and
    /// any other result fails it. With fewer than two remaining bytes the request is left to time
    /// out.
    /// </summary>
    internal void HandleConfirmationResponse(Packet packet, BinaryReader binaryReader)
    {
        var actualResult = (int)binaryReader.ReadByte();
        var responseBytes = binaryReader.ReadBytes(1500);
        if (responseBytes.Length < 2)
        {
            return;
        }
        var responseRequestId = BitConverter.ToUInt16(responseBytes, responseBytes.Length - 2);

        HandleResponse(packet, responseRequestId, actualResult, actualResult);
    }

    /// <summary>
    /// The remaining bytes end with the request id; what comes before it depends on the length and,
    /// for Box1 and Box2 modules, on the firmware version. A packet too short for its layout
    /// returns without completing the request, which then times out.
    /// </summary>
    private void HandleGetBlobResponse(Packet packet, BinaryReader binaryReader)
    {
        var responseBytes = binaryReader.ReadBytes(1500);
        if (responseBytes.Length < 2)
        {
            return;
        }
        var responseRequestId = BitConverter.ToUInt16(responseBytes, responseBytes.Length - 2);
        var noError = 0;
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Read blob. Request id: {0}", responseRequestId);
        }
        var responseValue = new IndexedSubArray<byte>();
        
        if (responseBytes.Length > 3)
        {
            if(SpecificSensorModule is Box1.Box1Sensor or Box2.Box2Sensor)
            {
                
                // Box firmware older than LegacyFirmwareVersion: a ushort index starts six bytes
                // before the end and everything before it is the blob part. The two bytes between
                // the index and the request id are not read.
                if (Information.FirmwareVersion.Version < Box1.Box1Sensor.LegacyFirmwareVersion)
                {
                    if (responseBytes.Length < 6)
                    {
                        return;
                    }
                    responseValue.Index = BitConverter.ToUInt16(responseBytes, responseBytes.Length - 6);
                    responseValue.SubArray = responseBytes[..^6];
                }
                else // Normal header
                {
                    if (responseBytes.Length < 10)
                    {
                        return;
                    }
                    // A uint32 index starts ten bytes before the end. With 110 bytes, bytes 0 to
                    // 99 are the part, 100 to 103 the index and 108 to 109 the request id; bytes
                    // 104 to 107 are not read.
                    responseValue.Index = BitConverter.ToUInt32(responseBytes, responseBytes.Length - 10);
                    responseValue.SubArray = responseBytes[..^10];
                }
            }
            else
            {
                if (responseBytes.Length < 10)
                {
                    return;
                }
                responseValue.Index = BitConverter.ToUInt32(responseBytes, responseBytes.Length - 10);
                responseValue.SubArray = responseBytes[..^10];
            }
        }
        else
        {
            // Three bytes or fewer: with exactly three, the first byte becomes the error; with
            // two, the request completes with error 0 and an empty IndexedSubArray.
            noError = responseBytes.Length > 2 ? responseBytes[0] : noError;
        }

        HandleResponse(packet, responseRequestId, responseValue, noError);
    }

    /// <summary>
    /// Sends raw data as an application request and waits for the matching response. The order is:
    /// take a concurrency slot, draw the next id, register the request, send, wait up to
    /// timeoutMilliseconds, then release the slot. The slot is held during the wait, so slow
    /// modules limit how many requests run at once.
    /// </summary>
    public async Task<Response> SendRequestAsync(ushort destinationAddress, byte[] data, NetworkNode sender = null, int timeoutMilliseconds = DefaultRequestTimeoutMilliseconds)
    {
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request state: Waiting for concurrent request semaphore. Available: {0}, Address: {1}", _concurrentRequestsSemaphore.AvailableSlots, destinationAddress);
        }

        await _concurrentRequestsSemaphore.WaitAsync();

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request state: Concurrent request semaphore acquired. Available: {0}, Address: {1}", _concurrentRequestsSemaphore.AvailableSlots, destinationAddress);
        }

        ushort requestId;
        lock (_requestIdLock)
        {
            // Ids must be unique among pending requests, because the response handlers find a
            // request by its id.
            requestId = _lastRequestId++;
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request state: Request id acquired: {0}, Address: {1}", requestId, destinationAddress);
        }

        var request = new Request
        {
            Id = requestId,
            RemoteAddress = destinationAddress,
            Waiter = new SemaphoreSlim(0, 1),
            SentData = data,
            Sender = sender,
        };

        if (_requests.TryAdd(request.Id, request))
        {
            // SentTime is taken right before sending; the response handlers subtract it from the
            // packet's receive time to get ResponseTime.
            request.SentTime = DateTime.UtcNow;
            var requestPacket = BrameNiaClient?.CreateApplicationRequestPacket(destinationAddress, data, request.Id);
            networkNode.Client?.PacketHandler?.SendPacket(requestPacket);
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(
                LogLevel.Trace, 
                "Sending request state: Sent packet, waiting. Request id: {0}, Address: {1}", 
                requestId, 
                destinationAddress
            );
        }

        // SemaphoreSlim.WaitAsync returns false when the time runs out, so timeout is true only
        // when no handler released Waiter in time.
        var timeout = await Task.Run(async () => !await request.Waiter.WaitAsync(timeoutMilliseconds));
        
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request state: Received packet, continuing. Request id: {0}, Timeout: {1}, Address: {2}", requestId, timeout, destinationAddress);
        }

        if (timeout)
        {
            // ??= keeps a response that was stored just after the wait ended. Otherwise the
            // request gets a timeout response with ResponseTime set to TimeSpan.MaxValue.
            request.ReceivedResponse ??= new Response { SentRequest = request, ResponseTime = TimeSpan.MaxValue, IsTimeout = true, };

            // Once the entry is removed, a later response with this id is only logged.
            _requests.TryRemove(requestId, out _);
        }
        
        // The slot is released on both paths, after the timeout handling.
        _concurrentRequestsSemaphore.Release();

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request state: Concurrent request semaphore release. Available: {0}, Address: {1}", _concurrentRequestsSemaphore.AvailableSlots, destinationAddress);
        }

        // Success means the response is not a timeout and its Error is 0.
        request.ReceivedResponse.IsSuccessful = !request.ReceivedResponse.IsTimeout && request.ReceivedResponse.Error == 0;

        return request.ReceivedResponse;
    }

    /// <summary>
    /// Same sequence as the untyped overload, but the response is typed. IsSuccessful also needs a
    /// non-null Value, which always holds for non-nullable value types such as int.
    /// </summary>
    public async Task<ValueResponse<T>> SendRequestAsync<T>(ushort destinationAddress, byte[] data, NetworkNode sender = null, int timeoutMilliseconds = DefaultRequestTimeoutMilliseconds)
    {
        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request (type specified) state: Waiting for concurrent request semaphore. Available: {0}, Address: {1}", _concurrentRequestsSemaphore.AvailableSlots, destinationAddress);
        }

        await _concurrentRequestsSemaphore.WaitAsync();

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request (type specified) state: Concurrent request semaphore acquired. Available: {0}, Address: {1}", _concurrentRequestsSemaphore.AvailableSlots, destinationAddress);
        }

        ushort requestId;
        lock (_requestIdLock)
        {
            requestId = _lastRequestId++;
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request (type specified) state: Request id acquired: {0}, Address: {1}", requestId, destinationAddress);
        }

        var request = new Request
        {
            Id = requestId,
            RemoteAddress = destinationAddress,
            Waiter = new SemaphoreSlim(0, 1),
            SentData = data,
            Sender = sender,
        };

        if (_requests.TryAdd(request.Id, request))
        {
            request.SentTime = DateTime.UtcNow;
            var requestPacket = BrameNiaClient?.CreateApplicationRequestPacket(destinationAddress, data, request.Id);
            BrameNiaClient?.PacketHandler?.SendPacket(requestPacket);
        }

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(
                LogLevel.Trace, 
                "Sending request (type specified) state: Sent packet, waiting. Request id: {0}, Address: {1}", 
                requestId, 
                destinationAddress
            );
        }

        var timeout = await Task.Run(async () =>
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Started waiting task waiting for response to request id: {0}, Address: {1}", requestId, destinationAddress);
            }

            var timedOut = !await request.Waiter.WaitAsync(timeoutMilliseconds);

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Waiter set. Request id: {0}, Timeout: {1}, Address: {2}", requestId, timedOut, destinationAddress);
            }

            return timedOut;
        });

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request (type specified) state: Received packet, continuing. Request id: {0}, Timeout: {1}, Address: {2}", requestId, timeout, destinationAddress);
        }

        if (timeout)
        {
            request.ReceivedResponse ??= new ValueResponse<T> { SentRequest = request, ResponseTime = TimeSpan.MaxValue, IsTimeout = true, };

            _requests.TryRemove(requestId, out _);
        }
        
        _concurrentRequestsSemaphore.Release();

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sending request (type specified) state: Concurrent request semaphore release. Available: {0}, RequestID: {1}, Address: {2}", _concurrentRequestsSemaphore.AvailableSlots, requestId, destinationAddress);
        }

        // When a handler stored another response type, such as HandleErrorResponse's plain
        // Response or a ValueResponse of another type, it is wrapped into a ValueResponse<T> with
        // the default value, and that wrapper also replaces ReceivedResponse.
        if (request.ReceivedResponse is ValueResponse<T> typedResponse)
        {
            request.ReceivedResponse.IsSuccessful = !request.ReceivedResponse.IsTimeout
                                                    && request.ReceivedResponse.Error == 0
                                                    && typedResponse.Value is not null;

            return typedResponse;
        }
        else
        {
            var response = new ValueResponse<T>(request.ReceivedResponse) { Value = default };
            request.ReceivedResponse = response;
            return response;
        }
    }

    protected virtual void OnStreamDataReceived(DateTime receivedTime)
    {
        StreamDataReceived?.Invoke(this, new StreamDataReceivedEventArgs(receivedTime));
    }

    protected virtual void OnConnectedDevicesUpdated()
    {
        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "OnConnectedDevicesUpdated - I am {0}", NetworkAddress);
        }
        ConnectedDevicesUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends without a request id, registration or waiting for an answer.
    /// </summary>
    public void SendRawBytes(params byte[] bytes)
    {
        BrameNiaClient.SendApplicationBytes(NetworkAddress, bytes);
    }

    public void SendCommand(byte command, params byte[] data)
    {
        BrameNiaClient.SendApplicationBytes(NetworkAddress, new[] { command }.Concat(data));
    }

    public void SendCommonCommand(CommonCommand command, params byte[] data)
    {
        BrameNiaClient.SendApplicationBytes(NetworkAddress, new[] { (byte)command }.Concat(data));
    }

    /// <summary>
    /// Sends the command byte followed by data to this module and waits the default 2000 ms.
    /// </summary>
    public Task<ValueResponse<T>> SendRequestAsync<T>(byte command, params byte[] data)
    {
        return SendRequestAsync<T>(NetworkAddress, new[] { command }.Concat(data), networkNode, DefaultRequestTimeoutMilliseconds);
    }

    public Task<ValueResponse<T>> SendRequestAsync<T>(int timeoutMilliseconds, byte command, params byte[] data)
    {
        return SendRequestAsync<T>(NetworkAddress, new[] { command }.Concat(data), networkNode, timeoutMilliseconds);
    }

    /// <summary>
    /// With request overriding on, SpecificSensorModule must be set. The common command is only
    /// sent when the module-specific type does not claim the request.
    /// </summary>
    public async Task<ValueResponse<T>> SendCommonRequestAsync<T>(CommonCommand command, params byte[] data)
    {
        if (IsOverridingCommonCommandsRequestEnabled)
        {
            var overrridingRequest = await SpecificSensorModule.OverrideRequestAsync<T>(command, data);

            if (overrridingRequest.IsOverriding)
            {
                return overrridingRequest.Response;
            }
        }

        return await SendRequestAsync<T>(NetworkAddress, new[] { (byte)command }.Concat(data), networkNode);
    }

    /// <summary>
    /// Builds [0x64, command, data...] and sends it without waiting; HandleData uses it to
    /// acknowledge stream packets.
    /// </summary>
    public void SendCommandResponse(byte command, params byte[] data)
    {
        var buffer = new byte[data.Length + 2];
        buffer[0] = 0x64;
        buffer[1] = command;
        Buffer.BlockCopy(data, 0, buffer, 2, data.Length);

        BrameNiaClient.SendApplicationBytes(NetworkAddress, buffer);

        if (Log.CheckLogLevel(LogLevel.Trace))
        {
            Log.Write(LogLevel.Trace, "Sent command response: {0} to {1}({2})", command, Name, NetworkAddress);
        }
    }

    /// <summary>
    /// Waits up to 2000 ms for the next response packet handled by HandleData. The queue starts
    /// with its one slot taken. A Release while nobody waits frees that slot, so one response
    /// between calls makes the next wait return true at once; further responses are not counted.
    /// </summary>
    public async Task<bool> WaitForResponseAsync(CancellationToken cancellationToken = default)
    {
        if(Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Waiting for any response");
        }
        _responseSemaphoreQueue ??= new SemaphoreQueue(0, 1);
        var response = await _responseSemaphoreQueue.WaitAsync(TimeSpan.FromMilliseconds(DefaultRequestTimeoutMilliseconds), cancellationToken);

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Response received, timeout: {0}", !response);
        }
        return response;
    }

    public async Task<bool> WaitForSpecificBytesAsync(byte[] bytes, int requestTimeoutMilliseconds = DefaultRequestTimeoutMilliseconds, CancellationToken cancellationToken = default)
    {
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Waiting for specific bytes");
        }
        // The bytes are set before the wait so that an IapMode response during the wait can match
        // them. As in WaitForResponseAsync, at most one earlier release is remembered.
        _specificBytesToWaitFor = bytes;
        _specificBytesSemaphoreQueue ??= new SemaphoreQueue(0, 1);
        var response = await _specificBytesSemaphoreQueue.WaitAsync(TimeSpan.FromMilliseconds(requestTimeoutMilliseconds), cancellationToken);

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Specific bytes received, timeout: {0}", !response);
        }
        return response;
    }

    /// <summary>
    /// Skips bytesToSkip leading bytes and needs the rest to equal the awaited bytes exactly,
    /// length included; with nothing awaited it returns false.
    /// </summary>
    private bool CheckIfSpecificBytesReceived(int bytesToSkip, byte[] bytes)
    {
        if (bytes != null && _specificBytesToWaitFor != null && bytes.Skip(bytesToSkip).SequenceEqual(_specificBytesToWaitFor))
        {
            return true;
        }

        return false;
    }

    public Task<ValueResponse<FirmwareVersionInformation>> GetFirmwareVersionAsync()
    {
        return SendCommonRequestAsync<FirmwareVersionInformation>(CommonCommand.GetFirmwareVersion);
    }

    /// <summary>
    /// Sends the command alone unless a factory reset or a delay is requested. Then the payload is
    /// the reset flag byte followed by the delay as a little-endian int32: no reset with delay 1000
    /// gives 00 E8 03 00 00.
    /// </summary>
    public Task<ValueResponse<int>> RebootAsync(bool factoryReset = false, int? delay = null)
    {
        if (factoryReset || delay.HasValue)
        {
            byte resetByte = (byte)(factoryReset ? 1 : 0);
            byte[] buffer = BitConverter.GetBytes(delay ?? 0);
            if (!BitConverter.IsLittleEndian) Array.Reverse(buffer);

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                byte[] data = [(byte)CommonCommand.Reboot, resetByte, .. buffer];
                Log.Write(LogLevel.Debug, "Reboot: {0} ", data.ToOutputString());
            }

            return SendCommonRequestAsync<int>(CommonCommand.Reboot, [resetByte, .. buffer]);
        }
        else
        {
            return SendCommonRequestAsync<int>(CommonCommand.Reboot);
        }
    }

    public Task<ValueResponse<string>> GetDeviceTypeAsync()
    {
        return SendCommonRequestAsync<string>(CommonCommand.GetDeviceType);
    }

    public Task<ValueResponse<SensorModuleInformation>> GetInformationAsync()
    {
        return SendCommonRequestAsync<SensorModuleInformation>(CommonCommand.GetInformation);
    }

    public async Task<ValueResponse<Guid>> GetGuidAsync()
    {
        // Each call sends a new GetInformation request; Value stays default unless that request
        // succeeds.
        var response = await GetInformationAsync();
        var guidResponse = new ValueResponse<Guid>(response);

        if (response.IsSuccessful)
        {
            guidResponse.Value = response.Value.GUID;
        }

        return guidResponse;
    }

    public async Task<ValueResponse<ushort>> GetHardwareVersionAsync()
    {
        var response = await GetInformationAsync();
        var versionResponse = new ValueResponse<ushort>(response);

        if (response.IsSuccessful)
        {
            versionResponse.Value = response.Value.HardwareVersion;
        }

        return versionResponse;
    }

    public Task<ValueResponse<int>> GetCpuClockSpeedAsync()
    {
        return SendCommonRequestAsync<int>(CommonCommand.GetCpuClockSpeed);
    }

    public Task<ValueResponse<string>> GetDebugLogAsync()
    {
        return SendCommonRequestAsync<string>(CommonCommand.GetDebugLog);
    }

    public Task<ValueResponse<int>> StartStreamAsync()
    {
        // SpecificSensorModule must be set. ShouldStream becomes true before the request is sent,
        // so IsLost can report a loss even when the start request fails.
        SpecificSensorModule.SetUpForStreaming();

        ShouldStream = true;

        // The start payload comes from the module-specific type, built after SetUpForStreaming.
        var bytes = SpecificSensorModule.GetStartStreamParametersBytes();

        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, "Sending start stream to: {0} - {1}", NetworkAddress, bytes.ToOutputString());
        }

        return SendCommonRequestAsync<int>(CommonCommand.StartStream, bytes);
    }

    public Task<ValueResponse<int>> StopStreamAsync()
    {
        // Cleared before the request, so IsLost stops reporting at once.
        ShouldStream = false;
        return SendCommonRequestAsync<int>(CommonCommand.StopStream);
    }

    public async Task RestartStreamAsync()
    {
        // Stops through the common request directly, leaving ShouldStream set, then starts again
        // with freshly built parameters.
        await SendCommonRequestAsync<int>(CommonCommand.StopStream);

        await StartStreamAsync();
    }

    /// <summary>
    /// Repeats requestTask until a response succeeds or more than timeout has passed since the
    /// first attempt. The check comes after each failure, so the last attempt may start just before
    /// the limit, and each attempt has its own request timeout. Returns the last response,
    /// successful or not.
    /// </summary>
    private static async Task<ValueResponse<T>> RequestWithRetriesAsync<T>(Func<Task<ValueResponse<T>>> requestTask, TimeSpan timeout)
    {
        var timeoutBaseTime = DateTime.UtcNow;
        var response = await requestTask();

        while (!response.IsSuccessful)
        {
            if (DateTime.UtcNow - timeoutBaseTime > timeout)
            {
                break;
            }

            response = await requestTask();
        }

        return response;
    }

    /// <summary>
    /// The returned IDisposable ends the pause; ReadAndSetBlobAsync holds it with using for the
    /// whole blob read.
    /// </summary>
    public Task<IDisposable> PauseStreamAsync()
    {
        return SpecificSensorModule.PauseStreamAsync();
    }

    public Task<ValueResponse<int>> SetPeripheralIspModeAsync(ushort deviceAddress, bool isOn, byte protocol)
    {
        // Payload: the device address as a little-endian ushort from BinaryWriter, 1 or 0 for on
        // or off, and the protocol byte, four bytes in all.
        using var memoryStreem = new MemoryStream(3);
        using var binaryWriter = new BinaryWriter(memoryStreem);
        binaryWriter.Write(deviceAddress);
        binaryWriter.Write((byte)(isOn ? 1 : 0));
        binaryWriter.Write(protocol);
        return SendCommonRequestAsync<int>(CommonCommand.SetPeripheralIspMode, memoryStreem.ToArray());
    }

    public Task<ValueResponse<int>> SetIspModeAsync()
    {
        return SendCommonRequestAsync<int>(CommonCommand.IspMode);
    }

    public void SetTestSignal(uint packagePeriodMilliseconds, ushort numberOfElementsPerPacket)
    {
        // Payload: the period as uint32 and the element count as ushort, six bytes in the host's
        // byte order.
        var commandData = BitConverter.GetBytes(packagePeriodMilliseconds)
            .Concat(BitConverter.GetBytes(numberOfElementsPerPacket));
        SendCommonCommand(CommonCommand.TestSignal, commandData);
    }

    public Task<ValueResponse<int>> SetTestSignalAsync(uint packagePeriodMilliseconds, ushort numberOfElementsPerPacket)
    {
        var commandData = BitConverter.GetBytes(packagePeriodMilliseconds)
            .Concat(BitConverter.GetBytes(numberOfElementsPerPacket));
        return SendCommonRequestAsync<int>(CommonCommand.TestSignal, commandData);
    }

    /// <summary>
    /// Reads information, firmware version and device type in that order, picks the module-specific
    /// type and marks the node connected; nothing changes when GetInformation fails. A failed
    /// firmware or device type query falls back to the network address as the device type, which is
    /// then looked up the same way.
    /// </summary>
    public async Task InitializeSensorModuleAsync(CancellationToken cancellationToken = default)
    {
        var deviceInformationResult = await GetInformationAsync();
        if (deviceInformationResult.IsSuccessful && deviceInformationResult.Value is { } deviceInformation)
        {
            Information = deviceInformation;
            var firmwareVersionResult = await GetFirmwareVersionAsync();
            if (firmwareVersionResult.IsSuccessful)
            {
                // The full version from GetFirmwareVersion replaces the one built from
                // GetInformation.
                Information.FirmwareVersion.Version = firmwareVersionResult.Value?.Version;
                Information.FirmwareVersion.BuildTime = firmwareVersionResult.Value?.BuildTime ?? DateTime.MinValue;
                var deviceTypeResult = await GetDeviceTypeAsync();
                if (deviceTypeResult.IsSuccessful)
                {
                    Information.DeviceType = deviceTypeResult.Value;
                }
                else
                {
                    Information.DeviceType = NetworkAddress.ToString();
                }
            }
            else
            {
                Information.DeviceType = NetworkAddress.ToString();
            }

            // An existing module-specific type is kept, so a second initialization only refreshes
            // Information.
            if (SpecificSensorModule is null && Information.DeviceType is not null)
            {
                if (SensorModuleTypeIdMap.IdMap.TryGetValue(Information.DeviceType, out var type))
                {
                    // The type is created with this SensorModule as its only constructor argument,
                    // as JalvonoSensor's constructor takes it; its CompatibleDevices map then
                    // names the node.
                    SpecificSensorModule = (ISensorModuleType)Activator.CreateInstance(type, this);
                    Name = SpecificSensorModule?.CompatibleDevices[Information.DeviceType] ?? "Unknown";
                    if (SpecificSensorModule is not null)
                    {
                        // Only the bootloader version is taken from the module-specific firmware
                        // information.
                        var firmwareInformationResult = await SpecificSensorModule.GetFirmwareInformationAsync();
                        if (firmwareInformationResult.IsSuccessful && firmwareInformationResult.Value is { } firmwareInformation)
                        {
                            Information.BootloaderVersion = firmwareInformation.BootloaderVersion;
                        }
                    }
                }
                else
                {
                    Name = "Unknown";
                }
            }

            // Parent nodes have their peripherals' clocks synchronized and then read before the
            // node counts as connected.
            if (SpecificSensorModule is IParentNode parentNode)
            {
                await parentNode.SynchronizeClockPeripheralsAsync();

                await parentNode.GetClockPeripheralsAsync();
            }

            networkNode.State = NetworkNodeState.Connected;
        }
    }

    public async Task<bool> UpdateFirmwareToBundledAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        return await SpecificSensorModule.UpdateFirmwareToBundledAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Collects tool identity, device type, expected device count, hardware and firmware
    /// information, CPU clock, blob bytes and blob CRC into a version 2 snapshot, reporting
    /// progress in fixed steps. A failed query leaves its field unset or takes the fallback from
    /// GetInformation, so a snapshot is returned even when some reads fail.
    /// </summary>
    public async Task<SensorModuleSnapshot> CreateSnapshotAsync(IProgress<double> progress = null)
    {
        var snapshot = new SensorModuleSnapshot
        {
            Version = 2
        };

        progress?.Report(0.05);

        if (SpecificSensorModule is IToolIdentification toolIdSource)
        {
            var toolNameResult = await toolIdSource.GetToolNameAsync();
            if (toolNameResult.IsSuccessful)
            {
                snapshot.ToolName = toolNameResult.Value;
            }

            progress?.Report(0.1);

            var toolIdResult = await toolIdSource.GetToolIdAsync();
            if (toolIdResult.IsSuccessful)
            {
                snapshot.ToolId = toolIdResult.Value;
            }
        }

        progress?.Report(0.2);

        var deviceTypeResult = await GetDeviceTypeAsync();
        if (deviceTypeResult.IsSuccessful)
        {
            snapshot.DeviceTypeId = deviceTypeResult.Value;
        }
        else
        {
            // As in InitializeSensorModuleAsync, the network address is used as the device type
            // when the query fails.
            snapshot.DeviceTypeId = NetworkAddress.ToString();
        }

        snapshot.DeviceTypeName = Name;

        progress?.Report(0.3);

        if (SpecificSensorModule is IExpectedDevices expectedDevicesTarget)
        {
            var expectedDeviceResult = await expectedDevicesTarget.GetExpectedNumberOfConnectedDevicesAsync();
            if (expectedDeviceResult.IsSuccessful)
            {
                snapshot.ExpectedNumberOfConnectedDevices = expectedDeviceResult.Value;
            }
        }

        progress?.Report(0.4);

        var informationResult = await GetInformationAsync();
        if (informationResult.IsSuccessful)
        {
            snapshot.MicrocontrollerId = informationResult.Value.GUID;
            snapshot.HardwareVersion = informationResult.Value.HardwareVersion.ToString();
        }

        progress?.Report(0.5);

        var firmwareVersionResult = await GetFirmwareVersionAsync();
        if (firmwareVersionResult.IsSuccessful)
        {
            snapshot.FirmwareVersion = firmwareVersionResult.Value.Version.ToString();
            snapshot.FirmwareBuildTime = firmwareVersionResult.Value.BuildTime;
        }
        else if (informationResult.IsSuccessful)
        {
            snapshot.FirmwareVersion = informationResult.Value.FirmwareVersion.Version.ToString();
            snapshot.FirmwareBuildTime = informationResult.Value.FirmwareVersion.BuildTime;
        }

        progress?.Report(0.6);

        var cpuSpeedResult = await GetCpuClockSpeedAsync();
        if (cpuSpeedResult.IsSuccessful)
        {
            snapshot.CpuClockSpeed = cpuSpeedResult.Value;
        }
        else if (informationResult.IsSuccessful)
        {
            snapshot.CpuClockSpeed = informationResult.Value.CpuClockSpeed;
        }

        progress?.Report(0.65);

        int readBlobResult;
        // Blob progress from 0 to 1 is mapped onto 0.65 to 0.85 of the total.
        var readBlobProgress = new RelayProgress<double>(blobProgress => blobProgress.Map(0, 1, 0.65, 0.85), progress);
        var readBlobRetries = 0;

        do
        {
            // Up to six reads: the first one plus five retries, because the counter is compared
            // with 5 before it is raised.
            readBlobResult = await ReadAndSetBlobAsync(readBlobProgress);
        }
        while (readBlobResult != 0 && readBlobRetries++ < 5);

        if(readBlobResult == 0)
        {
            // The snapshot stores the blob's unmodified bytes only when a read succeeded.
            snapshot.BlobBytes = Blob.GetUnmodifiedBytes();
        }

        if (SpecificSensorModule is not null)
        {
            var blobCrcResult = await SpecificSensorModule.GetBlobCrcAsync();
            if (blobCrcResult.IsSuccessful)
            {
                snapshot.BlobCrc = blobCrcResult.Value;
            }
        }

        progress?.Report(0.95);

        snapshot.TimeCreated = DateTime.UtcNow;
        snapshot.NetworkAddress = NetworkAddress;

        progress?.Report(1);

        return snapshot;
    }

    /// <summary>
    /// Writes a snapshot back in this order: tool name and id, expected device count, the blob,
    /// then a firmware update when the module's version differs from the snapshot's. The tool,
    /// device-count and blob information requests are retried for up to 60 seconds, and the first
    /// failure returns its own result code. SpecificSensorModule must be set, and the snapshot's
    /// device type must be one of its CompatibleDevices.
    /// </summary>
    public async Task<SnapshotRestoreResult> RestoreSnapshotAsync(SensorModuleSnapshot snapshot, CancellationToken cancellationToken, IProgress<double> progress = null)
    {
        if (!SpecificSensorModule.CompatibleDevices.ContainsKey(snapshot.DeviceTypeId))
        {
            return SnapshotRestoreResult.IncompatibleDeviceType;
        }

        var requestRetryTimeout = TimeSpan.FromSeconds(60);

        var totalProgressContribution = 0.1;

        var totalProgress = 0.0;

        // SemanticVersion.Parse throws on a firmware version text it cannot parse.
        var parsedSnapshotVersion = SemanticVersion.Parse(snapshot.FirmwareVersion);
        var updateFirmware = Information.FirmwareVersion.Version != parsedSnapshotVersion;

        if (!updateFirmware)
        {
            // The progress step is 0.1 with a firmware update and 0.2 without. With an update and
            // every step present, progress reaches 0.4 after the expected device count, the blob
            // fills 0.4 to 0.5 and the firmware 0.5 to 0.95. Without an update it reaches 0.8, and
            // the blob fills 0.8 to 0.95.
            totalProgressContribution *= 2;
        }

        progress?.Report(totalProgress += totalProgressContribution);

        // --- Restore tool info
        if (SpecificSensorModule is IToolIdentification toolIdentificationTarget)
        {
            if (snapshot.ToolName is not null)
            {
                if (!(await RequestWithRetriesAsync(() => toolIdentificationTarget.SetToolNameAsync(snapshot.ToolName), requestRetryTimeout)).IsSuccessful)
                {
                    return SnapshotRestoreResult.ErrorSetToolName;
                }

                progress?.Report(totalProgress += totalProgressContribution);
            }

            if (snapshot.ToolId is not null)
            {
                if (!(await RequestWithRetriesAsync(() => toolIdentificationTarget.SetToolIdAsync(snapshot.ToolId), requestRetryTimeout)).IsSuccessful)
                {
                    return SnapshotRestoreResult.ErrorSetToolId;
                }

                progress?.Report(totalProgress += totalProgressContribution);
            }
        }
        else
        {
            // Modules without tool identification skip both steps but still advance progress by
            // two steps.
            progress?.Report(totalProgress += 2 * totalProgressContribution);
        }

        // --- Restore connected devices
        if (SpecificSensorModule is IExpectedDevices expectedDevicesTarget && snapshot.ExpectedNumberOfConnectedDevices is not null)
        {
            if (!(await RequestWithRetriesAsync(() => expectedDevicesTarget.SetExpectedNumberOfConnectedDevicesAsync((byte)snapshot.ExpectedNumberOfConnectedDevices.Value), requestRetryTimeout)).IsSuccessful)
            {
                return SnapshotRestoreResult.ErrorSetExpectedNumberOfConnectedDevices;
            }

            progress?.Report(totalProgress += totalProgressContribution);
        }

        var blobProgressMax = 0.95;
        if (updateFirmware)
        {
            blobProgressMax = 0.5;
        }

        // The lambda captures totalProgress as its lower end; it no longer changes after this
        // point.
        var relayProgress = new RelayProgress<double>((blobProgress) => blobProgress.Map(0, 1, totalProgress, blobProgressMax), progress);

        // Only success is checked; the blob information is not used further here.
        var blobInformationResult = await RequestWithRetriesAsync(SpecificSensorModule.GetBlobInformationAsync, requestRetryTimeout);

        if (!blobInformationResult.IsSuccessful)
        {
            return SnapshotRestoreResult.ErrorReadingBlobInformation;
        }

        // The snapshot bytes become the unmodified blob, and WriteUnmodifiedBlobBytesAsync writes
        // them; the module-specific type must implement IBlobSpecialOperations.
        Blob.SetUnmodifiedBytes(snapshot.BlobBytes);

        var blobWriteResult = await ((IBlobSpecialOperations)SpecificSensorModule).WriteUnmodifiedBlobBytesAsync(relayProgress);

        if (blobWriteResult != 0)
        {
            return SnapshotRestoreResult.ErrorWriteBlob;
        }

        if (updateFirmware)
        {
            // The firmware image is looked up by device type and the snapshot's version. If none
            // is found, the restore ends after the blob has already been written.
            var hasMatchingFirmware = FirmwareHandler.TryGetSpecificOrClosestBinary(Information.DeviceType, parsedSnapshotVersion, out var hexFile);

            if (!hasMatchingFirmware)
            {
                return SnapshotRestoreResult.ErrorFirmwareNotFound;
            }

            if(HexReader.Read(hexFile, out var parsedHexFile) != HexFormatErrorCode.None)
            {
                return SnapshotRestoreResult.ErrorWrongFirmwareFormat;
            }

            var firmwareRelayProgress = new RelayProgress<double>((firmwareProgress) => firmwareProgress.Map(0, 1, blobProgressMax, 0.95), progress);

            // A module that supports neither IAP nor ISP updates skips the firmware step and still
            // returns Ok.
            if (SpecificSensorModule is IFirmwareUpdateIap firmwareUpdateTarget)
            {
                var result = await FirmwareUpdate.UpdateFirmwareAsync(firmwareUpdateTarget, parsedHexFile, firmwareRelayProgress, cancellationToken);

                if (result != IapFirmwareUpdateResult.Ok)
                {
                    return SnapshotRestoreResult.ErrorUpdateFirmwareIap;
                }
            }
            else if (SpecificSensorModule is IFirmwareUpdateIsp firmwareUpdateIspTarget)
            {
                var result = await FirmwareUpdate.UpdateFirmwareAsync(firmwareUpdateIspTarget, parsedHexFile, firmwareRelayProgress, cancellationToken);

                if (result != IspFirmwareUpdateResult.Ok)
                {
                    return SnapshotRestoreResult.ErrorUpdateFirmwareIsp;
                }
            }
        }

        progress?.Report(1);
        return SnapshotRestoreResult.Ok;
    }

    /// <summary>
    /// Only the blob part of RestoreSnapshotAsync: the same compatibility check and blob
    /// information retry, then the write, without touching tool data or firmware.
    /// </summary>
    public async Task<SnapshotRestoreResult> RestoreBlobFromSnapshotAsync(SensorModuleSnapshot snapshot, IProgress<double> progress = null)
    {
        if (!SpecificSensorModule.CompatibleDevices.ContainsKey(snapshot.DeviceTypeId))
        {
            return SnapshotRestoreResult.IncompatibleDeviceType;
        }

        var requestRetryTimeout = TimeSpan.FromSeconds(60);

        var blobInformationResult = await RequestWithRetriesAsync(SpecificSensorModule.GetBlobInformationAsync, requestRetryTimeout);

        if (!blobInformationResult.IsSuccessful)
        {
            return SnapshotRestoreResult.ErrorReadingBlobInformation;
        }

        Blob.SetUnmodifiedBytes(snapshot.BlobBytes);

        var blobWriteResult = await ((IBlobSpecialOperations)SpecificSensorModule).WriteUnmodifiedBlobBytesAsync(progress);

        if (blobWriteResult != 0)
        {
            return SnapshotRestoreResult.ErrorWriteBlob;
        }

        return SnapshotRestoreResult.Ok;
    }

    /// <summary>
    /// Lists recordable sources. First come those the module-specific type reports itself, then
    /// every RecordingValueAttribute property of any ISensorSource type in the assembly that the
    /// module's type implements or derives from, then its temperature and raw ADC sources. Each
    /// entry wraps its RecordingSource in a Lazy, so nothing is built until a recording uses it.
    /// </summary>
    public IEnumerable<DataSourceDescriptionBundle> GetAvaliableRecordingValues(TimeSpan? bufferLength = default, TimeSpan? clockBufferLength = default)
    {
        var sources = new List<DataSourceDescriptionBundle>();

        sources.AddRange(SpecificSensorModule.GetAvailableRecordingValues(bufferLength, clockBufferLength));

        var reflectedSensorSourcesProperties = typeof(Sensors.ISensorSource).Assembly
                .GetTypes()
                .Where(t => typeof(Sensors.ISensorSource).IsAssignableFrom(t))
                .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                  .Where(prop => prop.IsDefined(typeof(RecordingValueAttribute), false)));

        var deviceType = SpecificSensorModule?.GetType();

        foreach (var prop in reflectedSensorSourcesProperties)
        {
            // Keeps the properties of interfaces and base types of the module. Reading an
            // interface property through reflection also reaches explicit implementations such as
            // JalvonoSensor's IAccelerometerSource.X.
            if (prop.DeclaringType.IsAssignableFrom(deviceType))
            {
                var obj = prop.GetValue(SpecificSensorModule);

                if (obj is ISingleDataSource dataSource)
                {
                    var dataSourceBundle = new DataSourceDescriptionBundle();
                    var recordingValueAttribute = prop.GetCustomAttribute<RecordingValueAttribute>();

                    DataDescription dataDescription = DataDescription.CreateNew();
                    // Descriptions are the node name followed directly by the attribute's text,
                    // with no separator.
                    dataDescription.Description = Name + recordingValueAttribute.Description;
                    dataDescription.Classification = recordingValueAttribute.Classification;
                    dataDescription.UnitOfMeasurement = recordingValueAttribute.UnitOfMeasurement;
                    dataDescription.DataTypeId = recordingValueAttribute.DataTypeId;
                    dataDescription.ClockSourceType = recordingValueAttribute.ClockSourceType;
                    dataDescription.SensorIndex = recordingValueAttribute.SensorIndex;

                    if (recordingValueAttribute.IsBufferedSampling)
                    {
                        if (SpecificSensorModule is IBufferSampling bufferSampling)
                        {
                            // The attribute can name which IBufferSampling interface supplies
                            // BufferSize and SampleRate; JalvonoSensor, for one, has different
                            // values behind IStrainSource and IAccelerometerSource. Without one,
                            // the IBufferSampling members are used. A rate of 1000 gives a
                            // SamplePeriod of 1 ms.
                            if (recordingValueAttribute.BufferInterfaceType is not null && typeof(IBufferSampling).IsAssignableFrom(recordingValueAttribute.BufferInterfaceType))
                            {
                                dataDescription.BufferSize = (int)recordingValueAttribute.BufferInterfaceType.GetProperty("BufferSize").GetValue(SpecificSensorModule);
                                dataDescription.SamplePeriod = TimeSpan.FromSeconds(1.0 / (double)recordingValueAttribute.BufferInterfaceType.GetProperty("SampleRate").GetValue(SpecificSensorModule));
                            }
                            else
                            {
                                dataDescription.BufferSize = bufferSampling.BufferSize;
                                dataDescription.SamplePeriod = TimeSpan.FromSeconds(1.0 / bufferSampling.SampleRate);
                            }

                            // Scalar sources are wrapped in a CollectBuffer built with
                            // bufferSampling.BufferSize; sources that already output arrays are
                            // recorded as they are.
                            if (!dataSource.OutputType.IsArray)
                            {
                                var collectBufferType = typeof(CollectBuffer<>).MakeGenericType(new[] { dataSource.OutputType });
                                dataSourceBundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource((ISingleDataSource)Activator.CreateInstance(collectBufferType, dataSource, bufferSampling.BufferSize), dataDescription, bufferLength));
                            }
                        }
                    }
                    // Unbuffered sources, and buffered ones on a module that is not
                    // IBufferSampling, are recorded directly.
                    dataSourceBundle.DataSource ??= new Lazy<RecordingSource>(() => new RecordingSource(dataSource, dataDescription, bufferLength));
                    dataDescription.ElectronicSourceDeviceIds = new List<string> { Information.GUID.ToString() };
                    dataSourceBundle.Description = dataDescription;
                    sources.Add(dataSourceBundle);
                }
                else if (prop.PropertyType.GetGenericTypeDefinition() == typeof(IList<>) &&
                         typeof(ISingleDataSource).IsAssignableFrom(prop.PropertyType.GetGenericArguments().FirstOrDefault()))
                {
                    // A list property gives one entry per element. The element index is appended
                    // to the description and used as SensorIndex, so the third element gets index
                    // 2.
                    var dataSources = ((IEnumerable)prop.GetValue(SpecificSensorModule)).OfType<ISingleDataSource>().ToList();

                    var recordingValueAttribute = prop.GetCustomAttribute<RecordingValueAttribute>();

                    for (var i = 0; i < dataSources.Count; i++)
                    {
                        var dataSourceFromArray = dataSources[i];
                        var arrayDataSourceBundle = new DataSourceDescriptionBundle();

                        DataDescription dataDescription = DataDescription.CreateNew();
                        dataDescription.Description = Name + recordingValueAttribute.Description + i;
                        dataDescription.Classification = recordingValueAttribute.Classification;
                        dataDescription.UnitOfMeasurement = recordingValueAttribute.UnitOfMeasurement;
                        dataDescription.DataTypeId = recordingValueAttribute.DataTypeId;
                        dataDescription.ClockSourceType = recordingValueAttribute.ClockSourceType;
                        dataDescription.SensorIndex = i;

                        if (recordingValueAttribute.IsBufferedSampling)
                        {
                            if (SpecificSensorModule is IBufferSampling bufferSampling)
                            {
                                if (recordingValueAttribute.BufferInterfaceType is not null && typeof(IBufferSampling).IsAssignableFrom(recordingValueAttribute.BufferInterfaceType))
                                {
                                    dataDescription.BufferSize = (int)recordingValueAttribute.BufferInterfaceType.GetProperty("BufferSize").GetValue(SpecificSensorModule);
                                    dataDescription.SamplePeriod = TimeSpan.FromSeconds(1.0 / (double)recordingValueAttribute.BufferInterfaceType.GetProperty("SampleRate").GetValue(SpecificSensorModule));
                                }
                                else
                                {
                                    dataDescription.BufferSize = bufferSampling.BufferSize;
                                    dataDescription.SamplePeriod = TimeSpan.FromSeconds(1.0 / bufferSampling.SampleRate);
                                }

                                if (!dataSourceFromArray.OutputType.IsArray)
                                {
                                    var collectBufferType = typeof(CollectBuffer<>).MakeGenericType(new[] { dataSourceFromArray.OutputType });
                                    arrayDataSourceBundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource((ISingleDataSource)Activator.CreateInstance(collectBufferType, dataSourceFromArray, bufferSampling.BufferSize), dataDescription, bufferLength));
                                }
                            }
                        }
                        arrayDataSourceBundle.DataSource ??= new Lazy<RecordingSource>(() => new RecordingSource(dataSourceFromArray, dataDescription, bufferLength));
                        dataDescription.ElectronicSourceDeviceIds = new List<string> { Information.GUID.ToString() };
                        arrayDataSourceBundle.Description = dataDescription;
                        sources.Add(arrayDataSourceBundle);
                    }
                }
            }
        }

        // Temperature sources get fixed metadata: °C, normalized classification and one data type
        // id shared by all of them.
        if (SpecificSensorModule is ITemperatureSource temperatureSource)
        {
            foreach (var temperatureSensor in temperatureSource.GetAllSources())
            {
                var temperatureSourceBundle = new DataSourceDescriptionBundle();

                DataDescription dataDescription = DataDescription.CreateNew();
                dataDescription.Description = Name + temperatureSensor.Description;
                dataDescription.Classification = DataClassification.Normalized;
                dataDescription.UnitOfMeasurement = "°C";
                dataDescription.DataTypeId = Guid.Parse("84dd506d-0987-4214-93f1-4e931ff7699f");
                temperatureSourceBundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource(temperatureSensor.Source, dataDescription, bufferLength));

                dataDescription.ElectronicSourceDeviceIds = new List<string> { Information.GUID.ToString() };
                temperatureSourceBundle.Description = dataDescription;
                sources.Add(temperatureSourceBundle);
            }
        }

        // Raw ADC sources are classified as raw, with their own fixed data type id and no unit.
        if (SpecificSensorModule is IRawAdcSource rawAdcSource)
        {
            foreach (var rawAdcSensor in rawAdcSource.GetAllSources())
            {
                var rawAdcSourceBundle = new DataSourceDescriptionBundle();

                DataDescription dataDescription = DataDescription.CreateNew();
                dataDescription.Description = Name + rawAdcSensor.Description;
                dataDescription.Classification = DataClassification.Raw;
                dataDescription.DataTypeId = Guid.Parse("446d9d93-e61d-4a89-9497-f5ac1b143b7c");
                rawAdcSourceBundle.DataSource = new Lazy<RecordingSource>(() => new RecordingSource(rawAdcSensor.Source, dataDescription, bufferLength));

                dataDescription.ElectronicSourceDeviceIds = new List<string> { Information.GUID.ToString() };
                rawAdcSourceBundle.Description = dataDescription;
                sources.Add(rawAdcSourceBundle);
            }
        }

        return sources;
    }

    void ISensorModule.HandleConfirmationResponse(Packet packet, BinaryReader binaryReader)
    {
        HandleConfirmationResponse(packet, binaryReader);
    }

    /// <summary>
    /// For a parent node, asks for the addresses of its connected devices. Each address the client
    /// has not yet discovered gets a node and a SensorModule, both registered, and the node is
    /// added to the tree if missing. The module is then initialized and ConnectedDevicesUpdated is
    /// raised once per new device. TryAdd stops a node that was added in the meantime from being
    /// created twice.
    /// </summary>
    public async Task UpdateConnectedDevicesAsync()
    {
        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "UpdateConnectedDevicesAsync");
        }
        if (SpecificSensorModule is IParentNode parentNode)
        {
            var connectedDevicesResult = await parentNode.GetConnectedDevicesAsync();
            if (connectedDevicesResult.IsSuccessful)
            {
                bool IsNotConnected(ushort address) => !BrameNiaClient.DiscoveredNetworkNodes.ContainsKey(address);
                foreach (var connectedDeviceAddress in connectedDevicesResult.Value.Where(IsNotConnected))
                {
                    var connectedNode = new NetworkNode(BrameNiaClient) { NetworkAddress = connectedDeviceAddress };
                    if (BrameNiaClient.DiscoveredNetworkNodes.TryAdd(connectedDeviceAddress, connectedNode))
                    {
                        var sensorModule = new SensorModule(connectedNode);
                        BrameNiaClient.ConnectedSensorModules.Add(connectedDeviceAddress, sensorModule);
                        if (BrameNiaClient.NetworkNodeTree.GetNodeFromItem(connectedNode) == null)
                        {
                            BrameNiaClient.NetworkNodeTree.AddChild(connectedNode);
                        }
                        // Devices are initialized one after another, so each new module is set up
                        // before the next address is handled.
                        await sensorModule.InitializeSensorModuleAsync();
                        OnConnectedDevicesUpdated();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 when the blob was read and set, and -1 otherwise, including when no
    /// module-specific type is known.
    /// </summary>
    public async Task<int> ReadAndSetBlobAsync(IProgress<double> progress = null)
    {
        if(SpecificSensorModule is null)
        {
            return -1;
        }

        if (SpecificSensorModule is Jalvono.JalvonoSensor jalvono)
        {
            // Streaming is paused while the blob file is read and resumes when the method returns.
            using var pause = await PauseStreamAsync();
            var blobBytesResponse = await jalvono.GetBlobBytes(progress);

            if (blobBytesResponse.IsSuccessful && blobBytesResponse.Value is not null && blobBytesResponse.Value.Length > 0)
            {
                try
                {
                    jalvono.BaseSensorModule.Blob.SetUnmodifiedBytes(blobBytesResponse.Value);
                    // TryReplaceContainer builds the container from the bytes just set; an
                    // exception is logged and the method returns -1.
                    var success = jalvono.BaseSensorModule.Blob.TryReplaceContainer();
                    if (success)
                    {
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Could not deserialize blob from jalvono sensor: {0}", ex.Message);
                    }
                }

                return -1;
            }

            // When the read fails or returns no bytes, Blob gets the default container, and the
            // bytes from GetBytesEntireBlob(false) become the unmodified copy. The method still
            // returns -1.
            var blobContainer = jalvono.CreateDefaultBlob();
            jalvono.BaseSensorModule.Blob.Container = blobContainer;
            jalvono.BaseSensorModule.Blob.SetUnmodifiedBytes(jalvono.BaseSensorModule.Blob.GetBytesEntireBlob(false));
        }
        else if (await ((IBlobSpecialOperations)SpecificSensorModule).ReadAndVerifyEntireBlobAsync(progress) == 0)
        {
            // Other module types read and check the whole blob through IBlobSpecialOperations.
            return 0;
        }

        return -1;
    }

    /// <summary>
    /// Jalvono modules get the whole blob written as the "blob" file. A failed transfer returns -3;
    /// otherwise the module's status is returned, and only a status of 0 makes the written bytes
    /// the new unmodified copy. Other types write and verify through IBlobSpecialOperations.
    /// SensorExtensions.WriteAndVerifyBlobWithBackupAsync treats 0 as success.
    /// </summary>
    public async Task<int> SaveBlobAsync(IProgress<double> progress = null)
    {
        if (SpecificSensorModule is Eldatix.Mitedor.BrameNia.Electronics.Jalvono.JalvonoSensor jalvono)
        {
            var blobBytes = Blob.GetBytesEntireBlob(false);
            var response = await jalvono.SaveDataAsFile("blob", blobBytes, progress);

            if (response.IsSuccessful)
            {
                if (response.Value != 0)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Save blob on JalvonoSensor failed: {0}", (Jalvono.JalvonoStatusCode)response.Value);
                    }
                }
                else
                {
                    Blob.SetUnmodifiedBytes(blobBytes);
                }

                return response.Value;
            }

            return -3;
        }

        return await ((IBlobSpecialOperations)SpecificSensorModule).WriteAndVerifyBlobAsync(progress: progress);
    }
}
