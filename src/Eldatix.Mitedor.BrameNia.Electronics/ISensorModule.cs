/*
 * Declares the contracts of a sensor module on the Mivelin network, split into a common part,
 * ISensorModule, and a family part, ISensorModuleType. The two refer to each other through
 * SpecificSensorModule and BaseSensorModule. The common part sends requests, awaits typed
 * ValueResponse results and takes packets in through its Handle methods. The family part declares
 * its own handlers for stream data, specific commands, responses and notifications, and each of
 * these handlers reads the packet through a BinaryReader. The smaller interfaces cover what only
 * some modules offer: blob access in parts, the ports of a root node, battery cells, tool
 * identification and the expected device count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics;

/// <summary>
/// A sensor module of the network: the common commands, request/response handling, blob and snapshots.
/// The family-specific logic is in its <see cref="SpecificSensorModule"/>.
/// </summary>
public interface ISensorModule
{
    NetworkNode NetworkNode { get; }
    FirmwareUpdateProcess FWUpdateProcess { get; set; }
    string Name { get; set; }
    ushort NetworkAddress { get; }
    bool IsRootNode { get; }
    SensorModuleInformation Information { get; }
    DateTime LastPacketReceived { get; }
    NetworkNodeState State { get; }
    event EventHandler<StreamDataReceivedEventArgs> StreamDataReceived;
    event EventHandler ConnectedDevicesUpdated;
    ISingleDataSource<double[]> TestSignalDataSource { get; }
    bool ShouldStream { get; }
    bool IsOverridingCommonCommandsResponseEnabled { get; set; }
    bool IsOverridingCommonCommandsRequestEnabled { get; set; }
    bool IsSendingAckOnStreamingEnabled { get; set; }
    bool IsStreaming { get; }
    bool IsLost { get; }
    int NumberOfConcurrentRequests { get; set; }
    ReadOnlyDictionary<ushort, int> CrcNotifications { get; }
    BrameNiaNetworkClient BrameNiaClient { get; }
    /// <summary>
    /// Paired with ISensorModuleType.BaseSensorModule, which leads back from the family part to
    /// this module, so the two objects reference each other.
    /// </summary>
    ISensorModuleType SpecificSensorModule { get; set; }
    bool IsIspModeEnabled { get; set; }
    BlobData Blob { get; }
    TimeSpan IsStreamingLastPacketCheckTime { get; set; }

    void HandleData(Packet packet);
    /// <summary>
    /// requestId is the ushort the host appended to its request, which the response carries back
    /// after its values; it links this answer to the request it belongs to.
    /// </summary>
    void HandleResponse<T>(Packet packet, ushort requestId, T requestValue, int error);
    void HandleFirstResponse<T>(Packet packet, T requestValue, int error);
    void HandleErrorResponse(Packet packet, ushort requestId, int error, string errorDescription = null);
    void HandleConfirmationResponse(Packet packet, BinaryReader binaryReader);

    /// <summary>
    /// These two overloads address a node by its ushort address and send data as given. When
    /// timeoutMilliseconds is left out, they use SensorModule.DefaultRequestTimeoutMilliseconds,
    /// the same default as WaitForSpecificBytesAsync.
    /// </summary>
    Task<Response> SendRequestAsync(ushort destinationAddress, byte[] data, NetworkNode sender = null, int timeoutMilliseconds = SensorModule.DefaultRequestTimeoutMilliseconds);
    Task<ValueResponse<T>> SendRequestAsync<T>(ushort destinationAddress, byte[] data, NetworkNode sender = null, int timeoutMilliseconds = SensorModule.DefaultRequestTimeoutMilliseconds);
    Task<ValueResponse<T>> SendRequestAsync<T>(byte command, params byte[] data);
    /// <summary>
    /// The timeout comes before the command because a params array must be the last parameter, so
    /// it cannot trail as an optional argument the way it does in the address-taking overloads.
    /// </summary>
    Task<ValueResponse<T>> SendRequestAsync<T>(int timeoutMilliseconds, byte command, params byte[] data);
    /// <summary>
    /// CommonCommand values run from 0x00 to 0x3B, below every family command value, the lowest of
    /// which is 0x40, so a common request reads alike in every family.
    /// </summary>
    Task<ValueResponse<T>> SendCommonRequestAsync<T>(CommonCommand command, params byte[] data);
    /// <summary>
    /// These Send methods return nothing, so no response or error code reaches the caller; the
    /// SendRequestAsync overloads are the ones that yield an answer.
    /// </summary>
    void SendRawBytes(params byte[] bytes);
    void SendCommand(byte command, params byte[] data);
    void SendCommonCommand(CommonCommand command, params byte[] data);
    void SendCommandResponse(byte command, params byte[] data);
    Task<bool> WaitForResponseAsync(CancellationToken cancellationToken = default);
    Task<bool> WaitForSpecificBytesAsync(byte[] bytes, int requestTimeoutMilliseconds = SensorModule.DefaultRequestTimeoutMilliseconds, CancellationToken cancellationToken = default);

    Task<ValueResponse<FirmwareVersionInformation>> GetFirmwareVersionAsync();
    Task<ValueResponse<int>> RebootAsync(bool factoryReset = false, int? delay = null);
    Task<ValueResponse<string>> GetDeviceTypeAsync();
    Task<ValueResponse<SensorModuleInformation>> GetInformationAsync();
    Task<ValueResponse<Guid>> GetGuidAsync();
    Task<ValueResponse<ushort>> GetHardwareVersionAsync();
    Task<ValueResponse<int>> GetCpuClockSpeedAsync();
    Task<ValueResponse<string>> GetDebugLogAsync();
    Task<ValueResponse<int>> StartStreamAsync();
    Task<ValueResponse<int>> StopStreamAsync();
    Task RestartStreamAsync();
    Task<IDisposable> PauseStreamAsync();
    /// <summary>
    /// protocol is a byte like IFirmwareUpdateIsp.IspProtocol (1 for the text bootloader, any other
    /// value for the framed one); deviceAddress selects the peripheral behind this node.
    /// </summary>
    Task<ValueResponse<int>> SetPeripheralIspModeAsync(ushort deviceAddress, bool isOn, byte protocol);
    Task<ValueResponse<int>> SetIspModeAsync();
    /// <summary>
    /// Example of the two parameters: a 100 ms packet period with 50 elements per packet amounts to
    /// 10 packets and 500 elements per second.
    /// </summary>
    void SetTestSignal(uint packagePeriodMilliseconds, ushort numberOfElementsPerPacket);
    Task<ValueResponse<int>> SetTestSignalAsync(uint packagePeriodMilliseconds, ushort numberOfElementsPerPacket);
    Task InitializeSensorModuleAsync(CancellationToken cancellationToken = default);
    Task<bool> UpdateFirmwareToBundledAsync(IProgress<double> progress, CancellationToken cancellationToken);
    Task<SensorModuleSnapshot> CreateSnapshotAsync(IProgress<double> progress = null);
    Task<SnapshotRestoreResult> RestoreSnapshotAsync(SensorModuleSnapshot snapshot, CancellationToken cancellationToken, IProgress<double> progress = null);
    Task<SnapshotRestoreResult> RestoreBlobFromSnapshotAsync(SensorModuleSnapshot snapshot, IProgress<double> progress = null);
    IEnumerable<DataSourceDescriptionBundle> GetAvaliableRecordingValues(TimeSpan? bufferLength = default, TimeSpan? clockBufferLength = default);
    Task UpdateConnectedDevicesAsync();
    /// <summary>
    /// These int results, like those of IBlobSpecialOperations, read as ReadAndVerifyResult: 0 is
    /// success, -1 a checksum mismatch, -2 a timeout and -3 an empty blob.
    /// </summary>
    Task<int> ReadAndSetBlobAsync(IProgress<double> progress = null);
    Task<int> SaveBlobAsync(IProgress<double> progress = null);
}

/// <summary>
/// The family-specific part of a sensor module (Box1, Box2, Box3, Zelda, Pacman, Bender, Bobben, Jalvono).
/// </summary>
public interface ISensorModuleType
{
    IReadOnlyDictionary<string, string> CompatibleDevices { get; }
    ISensorModule BaseSensorModule { get; }
    List<Sensor> Sensors { get; }
    ISingleDataSource RawDataSource { get; }
    Type RawDataType { get; }
    SemaphoreSlim WriteBlobSemaphore { get; }
    event EventHandler<EventArgs> RecordingPrefillBuffersReset;

    void HandleStreaming(BinaryReader binaryReader, Packet packet);
    void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader);
    void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader);
    void HandleSpecificCommand(Packet packet, byte command, BinaryReader binaryReader);
    bool OverrideResponse(Packet packet, BinaryReader binaryReader, CommonCommand command, byte[] parameterBytes = null, ushort? requestId = null);
    Task<OverrideRequest<T>> OverrideRequestAsync<T>(CommonCommand command, params byte[] data);
    void SetUpForStreaming();
    /// <summary>
    /// These are the bytes sent with the start stream command; for the Bobben they carry the
    /// accelerometer range, 16 for BobbenAccelerometerRange.G16.
    /// </summary>
    byte[] GetStartStreamParametersBytes();
    Task ReadAndSetStartStreamParametersAsync();
    void UpdateCalibrationValues();
    Task<IDisposable> PauseStreamAsync();
    Task<ValueResponse<SensorFirmwareInformation>> GetFirmwareInformationAsync();
    SensorFirmwareInformation GetBundledFirmwareVersion();
    Task<bool> UpdateFirmwareToBundledAsync(IProgress<double> progress, CancellationToken cancellationToken);
    void ResetRecordingPrefillBuffers();
    IEnumerable<DataSourceDescriptionBundle> GetAvailableRecordingValues(TimeSpan? bufferLength = default, TimeSpan? clockBufferLength = default);
    Task<ValueResponse<ushort>> GetBlobCrcAsync();
    Task<ValueResponse<BlobInformation>> GetBlobInformationAsync();
}

/// <summary>
/// Reading and writing a sensor module's blob in parts, verified by its CRC.
/// </summary>
public interface IBlobSpecialOperations
{
    /// <summary>
    /// address and length are byte positions in the blob; for example, address 256 with length 64
    /// asks for bytes 256 to 319.
    /// </summary>
    Task<ValueResponse<IndexedSubArray<byte>>> GetBlobBytesAsync(uint address, uint length);
    Task<int> ReadAndVerifyEntireBlobAsync(IProgress<double> progress = null);
    Task<int> WriteAndVerifyBlobAsync(DateTime? updatedTime = null, IProgress<double> progress = null);
    Task<int> WriteAndVerifyEntireBlobForcedAsync(IProgress<double> progress = null);
    Task<int> WriteUnmodifiedBlobBytesAsync(IProgress<double> progress = null);
    Task<int> WriteEmptyBlobAsync(IProgress<double> progress = null);
    Task<ValueResponse<BlobInformation>> GetBlobInformationAsync();
}

/// <summary>
/// The parameters a sensor module type sends with the start stream command.
/// </summary>
public interface IStartStreamParameters
{
    byte[] GetBytes();
}

/// <summary>
/// A raw sample packet of a sensor module, as recorded to a raw data file.
/// </summary>
public interface IRawData
{
    TimeSpan RelativeTime { get; }

    string ToRawDataString(TimeSpan? samplePeriod = null, string separator = ";");
}

/// <summary>
/// A root node (Box3, Zelda) with peripheral sensor modules on its ports.
/// </summary>
public interface IParentNode
{
    /// <summary>
    /// The keys are ushort, like the device addresses of GetConnectedDevicesAsync and
    /// AddDeviceAsync, and the values are long; GetClockPeripheralsAsync returns the same pair
    /// array.
    /// </summary>
    ISingleDataSource<KeyValuePair<ushort, long>[]> ClockPeripherals { get; }

    Task<ValueResponse<int>> SynchronizeClockPeripheralsAsync();
    Task<ValueResponse<KeyValuePair<ushort, long>[]>> GetClockPeripheralsAsync();
    Task<ValueResponse<ushort[]>> GetConnectedDevicesAsync();
    Task<ValueResponse<int>> AddDeviceAsync(ushort deviceAddress, string deviceTypeId, byte portNumber, Guid guid);
    /// <summary>
    /// Waits up to 5000 ms unless told otherwise; each GuidFromPortResponse carries a
    /// GuidFromPortErrorCode, which is NoResponse (0xFF) for a port that did not answer.
    /// </summary>
    Task<IEnumerable<CustomResponses.GuidFromPortResponse>> GetGuidFromAllPortsAsync(int timeoutMilliseconds = 5000);

    /// <returns>0 when both external supplies are on, else an error code.</returns>
    Task<int> TurnOnExternalPowerAsync();

    /// <returns>0 when both external supplies are off, else an error code.</returns>
    Task<int> TurnOffExternalPowerAsync();
}

/// <summary>
/// The result codes of the external power requests of a root node.
/// </summary>
public static class TemperatureOpenExternalPowerRequest
{
    public static class PowerStatus
    {
        public const int Disabled = 0;
    }
}

/// <summary>
/// A battery cell type: its capacity (Ah) and its state of charge from the cell voltage.
/// </summary>
public interface IBatteryCell
{
    double TotalCapacity { get; }

    double CalculatePercentage(double currentSingleCellVoltage);
}

/// <summary>
/// A sensor module that stores the tool's name and id.
/// </summary>
public interface IToolIdentification
{
    Task<ValueResponse<string>> GetToolIdAsync();
    /// <summary>
    /// Box1, Box2, Bender and Bobben map their tool identification commands to 0x40 through 0x43,
    /// so these requests use the same command bytes in each of those families.
    /// </summary>
    Task<ValueResponse<int>> SetToolIdAsync(string toolId);
    Task<ValueResponse<string>> GetToolNameAsync();
    Task<ValueResponse<int>> SetToolNameAsync(string name);
}

/// <summary>
/// A sensor module that stores how many sensor modules the tool is expected to have.
/// </summary>
public interface IExpectedDevices
{
    Task<ValueResponse<byte>> GetExpectedNumberOfConnectedDevicesAsync();
    /// <summary>
    /// The count is a byte, so it ranges from 0 to 255; its commands, 0x44 and 0x45, are the same
    /// in Box1, Box2, Bender and Bobben.
    /// </summary>
    Task<ValueResponse<int>> SetExpectedNumberOfConnectedDevicesAsync(byte expectedNumberOfConnectedDevices);
}
