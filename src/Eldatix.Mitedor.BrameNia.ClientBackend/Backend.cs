/*
 * Defines the shared contracts of the client backend: a backend interface exposing tool
 * representations, status, notifications, storage paths and device-list control; a generic variant
 * that adds a typed change event for the active tool representation; and narrower interfaces for
 * the current tool, enumerating backends, cut-detection sensitivity and presets. The enums and
 * constant classes give fixed numeric or string values to features, colours, tool representation
 * states and warning levels. Only declarations appear, so no call order is fixed here.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using Common;
using Common.Communication;
using Configuration;
using ExternalConnectivity.Abstractions;
using Licensing;
using MachineIntegration;
using Notifications;
using Status;
using Tooling;
using SilentTools;
using Recording;

public interface IBrameNiaBackend
{
    void StopDeviceWatchers();

    string ToolNamePrefix { get; }

    IStatusManager StatusManager { get; }
    StatusItem ConnectionStatusItem { get; }

    string FileStorageBasePath { get; }

    /// <summary>
    /// Declared internal, so only code inside this assembly can read these counts, or
    /// DefaultPinCodes below, through the interface.
    /// </summary>
    internal int ReconnectionAttempts { get; }
    internal int ConnectionAttempts { get; }

    string ConvertToDisplaySerialNumber(string serialNumber);

    string SystemId { get; }
    List<string> DeviceNameFilters { get; }

    INotificationService Notification { get; }

    IToolInformationDatabaseService ToolInformationDatabaseService { get; }

    internal List<string> DefaultPinCodes { get;  }

    /// <summary>
    /// Consumers are notified when tools are added or removed but cannot modify the collection
    /// themselves.
    /// </summary>
    ReadOnlyObservableCollection<IToolRepresentation> Tools { get; }

    IObservable<Unit> ManualRefreshDeviceList { get; }

    IDataModelRecorderService DataModelRecorder { get; }

    void ResetConnectableDeviceList();
}

/// <summary>
/// The constraints tie T to a ToolRepresentation of exactly TTool and TInformation, and require
/// TInformation to have a public parameterless constructor.
/// </summary>
public interface IBrameNiaSpecificBackend<T, TTool, TInformation> : IBrameNiaBackend
    where T : ToolRepresentation<TTool, TInformation>
    where TTool : Tool
    where TInformation : ToolInformation, new()
{
    /// <summary>
    /// The event is nullable, so whatever raises it must handle the case with no subscribers.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<T>>? ActiveToolRepresentation_Changed;
}

public interface ICurrentToolService
{
    event EventHandler<ValueChangedEventArgs<IToolRepresentation>> CurrentToolChanged;
    IToolRepresentation CurrentTool { get; set; }
}

public interface IBrameNiaBackendProvider
{
    IEnumerable<IBrameNiaBackend> BrameNiaBackends { get; }
}

public interface IRDToolRepresentation<TTool> where TTool : Tool
{
    TTool ConnectedTool { get; }
    ConnectableDevice Device { get; }
}

public interface ISetCutDetectionSensitivity
{
    bool IsReady { get; }
    Task SaveCutDetectionSensitivityAsync(double cutDetectionSensitivity);

    ISetupData SetupData { get; }

    IStreamingData StreamingData { get; }
}

public interface ISetPresets
{
    bool IsReady { get; }
    List<AppFeature> Features { get; }
    Task SaveProcessPresetListAsync(IEnumerable<ProcessPreset> processPresets, int? currentPresetIndex = null);
    IReadOnlyCollection<ProcessPreset> GetProcessPresets();
    int GetCurrentProcessPresetIndex();

    IStreamingData StreamingData { get; }

    string SurfaceRoughnessNameKey { get; }

    string VibrationLevelNameKey { get; }

    bool IsSettingLoadLimit { get; }

    bool IsSettingForceYLimit { get; }

    double MaxForceLimit { get; }
}

/// <summary>
/// Numbers are explicit and not contiguous: 6 to 8 are unassigned and RecordPage is 9001, so
/// casting 6 yields a value that Enum.IsDefined rejects.
/// </summary>
public enum AppFeature
{
    ToolSetupPage = 1,
    
    LiveViewBase = 2,
    LiveViewLoad = 3,
    MachineConnectivity = 4,
    DeflectionCalibration = 5,

    RecordPage = 9001,
}

public enum ColorName
{
    Gold = 0,
    OrganicGold = 1,
    Ocean = 2,
    Primary = 3,
    Secondary = 4,
    Danger = 5,
    Error = 6,
    Warning = 7,
    Success = 8,
    Info = 9,
    Gray = 10,
    LightGray = 11,
    Light = 12,
    VibrantOrange = 13,
    Black = 14,
    Off = 15,
    White = 16,
    BrightYellow = 17,
    Indigo = 18,
    Purple = 19,
    Pink = 20,
    Teal = 21,
    Fukishia = 22,
    BluDaBuDi = 23,
    Purpleish = 24,
    Greenish = 25,
    NotConnected = 26,
    FrostyLichens = 27,
    Cyan = 28,
    Magenta = 29,
    Yellow = 30,
    Red = 31,
    Green = 32,
    Blue = 33,
    
    SuperRed = 901,
    SuperGreen = 902,
    SuperBlue = 903
}

public static class BrameNiaImagePurposeIds
{
    public const string ToolCheckSetupGuid = "dba8e418-e34a-4f71-a80d-bef365dacd42";
}

public static class BrameNiaDataModelPurposeIds
{
    public const string MachiningProcessRecordingGuid = "39ff70e3-2a5d-401c-b695-dbf450909640";
    public const string ToolCheckMeasurementGuid = "67c07442-da78-48d7-b8a7-99b11fa9c0c9";
}

/// <summary>
/// No values are given, so members number from NotConnectable = 0 to Ready = 12, and
/// default(ToolRepresentationState) is NotConnectable; inserting a member renumbers every member
/// after it.
/// </summary>
public enum ToolRepresentationState
{
    NotConnectable,

    Available,

    ConnectionFailed,

    ReadingToolInformationFailed,

    Disconnecting,

    Connecting,

    Initializing,

    CheckingLicense,

    CheckingFirmware,

    UpdatingFirmware,

    FirmwareUpdateSuccess,

    ReadingToolInformation,

    Ready
}

public enum WarningState
{
    None,

    Normal,

    Warning,

    Critical
}
