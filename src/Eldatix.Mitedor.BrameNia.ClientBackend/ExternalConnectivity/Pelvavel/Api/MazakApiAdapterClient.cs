/*
 * Drives a machine connection through a separate adapter process reached over a named pipe, and
 * shows it as an external service with enable state, connection status and a stream of current
 * tool numbers. Every request gets a fresh id and waits in pendingRequests until a packet with the
 * same id arrives or the timeout ends; PacketReceived_OnNext completes those waits and handles the
 * unsolicited status and tool packets. ConnectAsync opens the pipe and runs setup, connect, a
 * status query and an optional heartbeat in that order, and DisconnectAsync or a shutdown closes
 * the pipe, so a later connect opens a new one. Limit values are written to macro variables
 * counted from a configured start address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

/// <summary>
/// External service that talks to a Mazak machine through the Mazak API adapter process: each request is a
/// <see cref="MazakPacket"/> with a request id, answered by the adapter with a packet of the same request id.
/// </summary>
public class MazakApiAdapterClient : IExternalService, ICanSetServiceEnabled, IReceiveToolIndex, IDisposable
{
    /// <summary>
    /// Parsed again on every read of ServiceType.
    /// </summary>
    public const string ServiceTypeGuidString = "62b65c79-a4ad-4682-9209-b5e9e40a437a";

    // Macro variables, counted from the configured start address, that hold the limits for the machine program.
    private const short LoadLimitMacroVariableOffset = 0;
    /// <summary>
    /// Offsets from the configured start address: load 0, deflection 1, vibration 2, temperature 3,
    /// one variable each.
    /// </summary>
    private const short DeflectionLimitMacroVariableOffset = 1;
    private const short VibrationLimitMacroVariableOffset = 2;
    private const short TemperatureLimitMacroVariableOffset = 3;

    private readonly ISettingsManager settingsManager;
    private readonly MazakApiAdapterOptions options;
    /// <summary>
    /// Maps request id to the request that waits for its answer; written by SendRequestAsync and
    /// read by the packet handler, which may run concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<int, MazakRequest> pendingRequests = new();
    private readonly Subject<bool> isEnabledSubject = new();
    private readonly Subject<ReceiveActionData<int?>> toolIndexSubject = new();
    /// <summary>
    /// Null while no pipe is open; created in ConnectAsync and set back to null by
    /// CloseCommunicationAsync.
    /// </summary>
    private IMazakApiAdapterCommunication? communication;
    private IDisposable? packetSubscription;
    private ExternalServiceStatus connectionStatus;
    private bool isEnabled;
    /// <summary>
    /// Incremented atomically before each use, so the first request id is 1.
    /// </summary>
    private int lastRequestId;

    /// <summary>
    /// An empty id gets a new one; since settings are looked up by the id's text, a new id finds no
    /// stored config and the defaults apply.
    /// </summary>
    public MazakApiAdapterClient(ISettingsManager settingsManager, IOptions<MazakApiAdapterOptions> options, Guid id = default)
    {
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        this.settingsManager = settingsManager;
        this.options = options.Value;

        var config = GetServiceConfig();
        // The tool index function is on unless the stored config explicitly turns off the entry
        // named after this property.
        CurrentToolIndex = new(true, nameof(CurrentToolIndex), toolIndexSubject, config?.EnabledFunctions?.GetValueOrDefault(nameof(CurrentToolIndex), true) ?? true);
        // Setting IsEnabled here already runs the setter, which pushes the state to all functions.
        IsEnabled = config?.IsEnabled ?? true;
    }

    public Guid Id { get; }

    public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);

    /// <summary>
    /// Falls back to a fixed prefix plus the configured host name; with no settings the host part
    /// is empty.
    /// </summary>
    public string Name => GetServiceConfig()?.Name ?? "Mazak API " + GetSettings()?.SetupInfo?.HostName;

    /// <summary>
    /// True from the start of a connect until DisconnectAsync; unsolicited status packets only
    /// change the status while it is true.
    /// </summary>
    public bool ShouldBeConnected { get; private set; }

    public bool IsIncludedInWatchdog { get; set; }

    public bool IsRecordingEnabled { get; set; }

    /// <summary>
    /// No clock sources are offered, so this dictionary stays empty.
    /// </summary>
    public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; } = new Dictionary<string, ISingleDataSource<long>>();

    public ReceiveAction<int?> CurrentToolIndex { get; }

    public bool IsEnabled
    {
        get => isEnabled;
        // Every set, even with an unchanged value, is pushed to all functions and emitted; setting
        // false also forces the Disabled status.
        private set
        {
            isEnabled = value;
            (this as ICanSetServiceEnabled).SetAllServiceEnabled(value);
            if (!value)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
            }
            isEnabledSubject.OnNext(value);
        }
    }

    public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

    /// <summary>
    /// ConnectionStatusChanged fires only when the value actually changes, carrying the old and new
    /// status.
    /// </summary>
    public ExternalServiceStatus ConnectionStatus
    {
        get => connectionStatus;
        private set
        {
            var oldStatus = connectionStatus;
            connectionStatus = value;
            if (oldStatus != value)
            {
                ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<ExternalServiceStatus>(oldStatus, value));
            }
        }
    }

    public event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>>? ConnectionStatusChanged;

    /// <summary>
    /// Enables before connecting because ConnectAsync returns with Disabled when the service is not
    /// enabled.
    /// </summary>
    public async Task EnableAsync()
    {
        if (IsEnabled)
            return;

        IsEnabled = true;
        await ConnectAsync();
    }

    /// <summary>
    /// Disconnects while still enabled, so the status first becomes Disconnected and then Disabled
    /// when the flag is cleared.
    /// </summary>
    public async Task DisableAsync()
    {
        if (!IsEnabled)
            return;

        await DisconnectAsync();
        IsEnabled = false;
    }

    public async Task ConnectAsync()
    {
        if (!IsEnabled)
        {
            ConnectionStatus = ExternalServiceStatus.Disabled;
            return;
        }

        ShouldBeConnected = true;
        var settings = GetSettings();
        // Without a host name no pipe is opened and the status becomes InvalidConfiguration, while
        // ShouldBeConnected stays true.
        if (string.IsNullOrEmpty(settings?.SetupInfo?.HostName))
        {
            ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
            return;
        }

        ConnectionStatus = ExternalServiceStatus.Connecting;
        // An existing pipe is reused and only a new one gets a packet subscription, so each pipe
        // is subscribed once.
        if (communication is null)
        {
            communication = new MazakApiAdapterCommunicationNamedPipe(options.NamedPipeName);
            packetSubscription = communication.PacketReceived.Subscribe(PacketReceived_OnNext);
        }

        // A pipe that does not reach Connected is closed at once, so the next attempt starts with
        // a new one.
        if (await communication.StartAsync() != MazakConnectionStatus.Connected)
        {
            await CloseCommunicationAsync();
            ConnectionStatus = ExternalServiceStatus.Unavailable;
            return;
        }

        // No answer (timeout or no pipe) gives Error; an answer other than Success gives
        // InvalidConfiguration.
        var setupResponse = await SendRequestAsync(new MazakPacket { Type = MazakPacketType.ConnectionSetup, SetupInfo = settings!.SetupInfo });
        if (setupResponse?.Result != MazakResult.Success)
        {
            ConnectionStatus = setupResponse is null ? ExternalServiceStatus.Error : ExternalServiceStatus.InvalidConfiguration;
            return;
        }

        var connectResponse = await SendRequestAsync(new MazakPacket { Type = MazakPacketType.Connect });
        var statusResponse = await SendRequestAsync(new MazakPacket { Type = MazakPacketType.StatusRequest });
        // The adapter's own status is used only if connect succeeded and the status answer carries
        // one; for example a success plus a Connecting status gives Connecting, anything else
        // gives Error.
        ConnectionStatus = connectResponse?.Result == MazakResult.Success && statusResponse?.Status?.ConnectionStatus is { } status
            ? ToExternalServiceStatus(status)
            : ExternalServiceStatus.Error;

        // The heartbeat is set up only on a Connected status with a configured app name; it asks
        // for spindle tool events, which arrive as tool data packets.
        if (ConnectionStatus == ExternalServiceStatus.Connected && !string.IsNullOrEmpty(settings.HeartbeatAppName))
        {
            var heartbeatSetup = new MazakHeartbeatSetup
            {
                HeartbeatAppName = settings.HeartbeatAppName,
                HeartbeatAppPassword = settings.HeartbeatAppPassword,
                HeartbeatInterval = settings.HeartbeatInterval,
                HeartbeatEvents = MazakHeartbeatEvents.SpindleTool,
            };
            // Heartbeat start is sent only after a successful setup, and its answer is not
            // inspected.
            if ((await SendRequestAsync(new MazakPacket { Type = MazakPacketType.HeartbeatSetup, HeartbeatSetup = heartbeatSetup }))?.Result == MazakResult.Success)
            {
                await SendRequestAsync(new MazakPacket { Type = MazakPacketType.HeartbeatStart });
            }
        }
    }

    public async Task DisconnectAsync()
    {
        ShouldBeConnected = false;
        // The Disconnect request is sent only over a pipe that is still connected; the pipe is
        // closed in any case.
        if (communication?.ConnectionStatus == MazakConnectionStatus.Connected)
        {
            ConnectionStatus = ExternalServiceStatus.Disconnecting;
            await SendRequestAsync(new MazakPacket { Type = MazakPacketType.Disconnect });
        }

        await CloseCommunicationAsync();

        // Ends as Disconnected if the service is still enabled, otherwise as Disabled.
        ConnectionStatus = IsEnabled ? ExternalServiceStatus.Disconnected : ExternalServiceStatus.Disabled;
    }

    /// <summary>
    /// Asks the adapter process to shut down.
    /// </summary>
    /// <returns>The result that the adapter answered, or <c>null</c> if it did not answer.</returns>
    public async Task<MazakResult?> ShutdownApiAdapter()
    {
        // Without a connected pipe no shutdown request is sent and null is returned.
        if (communication?.ConnectionStatus != MazakConnectionStatus.Connected)
        {
            return null;
        }

        var response = await SendRequestAsync(new MazakPacket { Type = MazakPacketType.Shutdown });
        await CloseCommunicationAsync();
        // Set to Disconnected whatever IsEnabled is, and ShouldBeConnected is left as it was.
        ConnectionStatus = ExternalServiceStatus.Disconnected;
        return response?.Result;
    }

    /// <summary>
    /// These four methods write one limit each to its own macro variable and report whether the
    /// adapter confirmed it.
    /// </summary>
    public Task<bool> UpdateLoadLimitToMacroVariableAsync(double loadLimit) =>
        SetMacroVariableAsync(LoadLimitMacroVariableOffset, loadLimit);

    public Task<bool> UpdateDeflectionLimitToMacroVariableAsync(double deflectionLimit) =>
        SetMacroVariableAsync(DeflectionLimitMacroVariableOffset, deflectionLimit);

    public Task<bool> UpdateVibrationLimitToMacroVariableAsync(double vibrationLimit) =>
        SetMacroVariableAsync(VibrationLimitMacroVariableOffset, vibrationLimit);

    public Task<bool> UpdateTemperatureLimitToMacroVariableAsync(double temperatureLimit) =>
        SetMacroVariableAsync(TemperatureLimitMacroVariableOffset, temperatureLimit);

    private async Task<bool> SetMacroVariableAsync(short offset, double value)
    {
        // Without a configured start address nothing is sent and the result is false.
        if (GetSettings()?.MacroVariablesStartAddress is not short startAddress)
        {
            return false;
        }

        // For a start address of 500 the vibration limit goes to 502; start and end of the block
        // are the same address, so one variable is written.
        var address = (short)(startAddress + offset);
        var response = await SendRequestAsync(new MazakPacket
        {
            Type = MazakPacketType.MacroVariable,
            MacroVariable = new MazakMacroVariable { BlockStart = address, BlockEnd = address, Variables = [value] },
        });
        // Only a Success answer gives true; a timeout or a missing pipe gives false.
        return response?.Result == MazakResult.Success;
    }

    /// <summary>
    /// Sends a request to the adapter and waits for the packet that answers it.
    /// </summary>
    /// <returns>The answer, or <c>null</c> when the adapter did not answer in time.</returns>
    private async Task<MazakPacket?> SendRequestAsync(MazakPacket packet)
    {
        if (communication is null)
        {
            return null;
        }

        // The request is registered before the packet is sent, so even an immediate answer finds
        // it.
        var requestId = Interlocked.Increment(ref lastRequestId);
        var request = new MazakRequest();
        pendingRequests[requestId] = request;
        packet.RequestId = requestId;
        try
        {
            await communication.SendPacketAsync(packet);
            // WaitAsync returns false when the timeout ends, giving null; the handler stores the
            // answer before releasing the semaphore.
            return await request.WaitSemaphore.WaitAsync(options.RequestTimeoutMilliseconds) ? request.Packet : null;
        }
        finally
        {
            // The entry is removed even on a timeout or a send error; an answer arriving later no
            // longer matches and goes through the switch below.
            pendingRequests.TryRemove(requestId, out _);
        }
    }

    private void PacketReceived_OnNext(MazakPacket packet)
    {
        // Answers to waiting requests take precedence over the type based handling.
        if (packet.RequestId is int requestId && pendingRequests.TryGetValue(requestId, out var request))
        {
            request.Packet = packet;
            request.WaitSemaphore.Release();
            return;
        }

        switch (packet.Type)
        {
            // Unsolicited status is applied only while a connection is wanted, so a late status
            // after DisconnectAsync cannot overwrite its final state.
            case MazakPacketType.Status when packet.Status?.ConnectionStatus is { } status && ShouldBeConnected:
                ConnectionStatus = ToExternalServiceStatus(status);
                break;
            // Tool numbers from heartbeat tool data are passed on to the CurrentToolIndex
            // subscribers.
            case MazakPacketType.HeartbeatToolData when packet.HeartbeatToolData?.ToolNumber is { } toolNumber:
                toolIndexSubject.OnNext(new ReceiveActionData<int?>(toolNumber));
                break;
            default:
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Unhandled Mazak API adapter packet of type {0} ({1})", packet.Type, Id);
                }
                break;
        }
    }

    /// <summary>
    /// Adapter connection states map one to one; any other value becomes Unknown.
    /// </summary>
    private static ExternalServiceStatus ToExternalServiceStatus(MazakConnectionStatus status) => status switch
    {
        MazakConnectionStatus.Connected => ExternalServiceStatus.Connected,
        MazakConnectionStatus.Connecting => ExternalServiceStatus.Connecting,
        MazakConnectionStatus.Disconnecting => ExternalServiceStatus.Disconnecting,
        MazakConnectionStatus.Disconnected => ExternalServiceStatus.Disconnected,
        MazakConnectionStatus.Error => ExternalServiceStatus.Error,
        MazakConnectionStatus.Unavailable => ExternalServiceStatus.Unavailable,
        _ => ExternalServiceStatus.Unknown,
    };

    /// <summary>
    /// Service configs are keyed by the id's text, so this finds nothing for an id that was never
    /// stored.
    /// </summary>
    private ServiceConfig? GetServiceConfig() =>
        settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.GetValueOrDefault(Id.ToString());

    /// <summary>
    /// Null when there is no config or its specific settings are of another type.
    /// </summary>
    private MazakApiSettings? GetSettings() => GetServiceConfig()?.SpecificConfig as MazakApiSettings;

    /// <summary>
    /// Closes the named pipe; a new connection opens a new one.
    /// </summary>
    private async Task CloseCommunicationAsync()
    {
        // The subscription is dropped before the pipe stops, so no packet is handled while it is
        // closing.
        packetSubscription?.Dispose();
        packetSubscription = null;
        if (communication is not null)
        {
            await communication.StopAsync();
            communication = null;
        }
    }

    /// <summary>
    /// Starts closing the pipe and returns without waiting for it to finish.
    /// </summary>
    public void Dispose()
    {
        _ = CloseCommunicationAsync();
    }
}
