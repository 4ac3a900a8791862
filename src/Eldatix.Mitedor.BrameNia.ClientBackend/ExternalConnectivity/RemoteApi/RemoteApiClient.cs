/*
 * Connects to a remote HTTP API whose base address and polling interval come from this service's
 * entry in the connectivity settings, keyed by the Id string. ConnectAsync builds an HttpClient
 * and starts a thread-pool worker. The worker checks api/health, records the server timestamps of
 * the tool index and the four limits, then polls on a timer and pushes newer values into reactive
 * subjects that back the receive actions. Outgoing events are PUT requests to api/sendevent/{name}
 * and are refused unless the status is at least Connected. Every status assignment raises
 * ConnectionStatusChanged, and DisconnectAsync cancels both token sources and disposes the client,
 * so a later ConnectAsync starts over.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi
{
    public class RemoteApiClient
        : IReceiveToolIndex
        , ICanSetServiceEnabled
        , IReceiveAction
        , ISendEvent
        , IExternalService
    {
        /// <summary>
        /// Parsed again on every read of ServiceType. It is also written into the fallback
        /// ServiceConfig the constructor builds when no settings entry exists for this Id.
        /// </summary>
        public const string ServiceTypeGuidString = "b4fe61b7-b9dc-47e0-8b51-908e80d049b7";
        /// <summary>
        /// Created anew by each ConnectAsync that gets past the status check, and set back to null
        /// by DisconnectAsync. Every request path checks it for null and reports failure instead of
        /// throwing.
        /// </summary>
        private HttpClient? _httpClient;

        /// <summary>
        /// Ends the polling loop and any in-flight event send. It is separate from
        /// connectCancellationTokenSource, which covers starting the worker, the first health check
        /// and the initial fetch.
        /// </summary>
        private CancellationTokenSource? _stopSource;
        private readonly ISettingsManager settingsManager;

        public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);
        public bool ShouldBeConnected { get; private set; }
        public bool IsIncludedInWatchdog { get; set; }
        public bool IsRecordingEnabled { get; set; }
        public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; }

        /// <summary>
        /// Reused across ConnectAsync calls unless it is null or already cancelled. DisconnectAsync
        /// cancels it, disposes it and clears it.
        /// </summary>
        CancellationTokenSource? connectCancellationTokenSource;
        /// <summary>
        /// Remembers the previous health result, so the polling loop changes the status only on a
        /// transition between healthy and unhealthy rather than on every tick.
        /// </summary>
        private bool _apiWasHealthy;
        /// <summary>
        /// Holds the newest server timestamp seen per function name. A polled value is forwarded
        /// only when its timestamp is strictly later than the stored one.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastReceived = new();
        /// <summary>
        /// A BehaviorSubject starting at null, so a late subscriber still receives the last tool
        /// index. The limit subjects below are plain Subjects and deliver only values pushed after
        /// subscription.
        /// </summary>
        private readonly BehaviorSubject<ReceiveActionData<int?>> _CurrentToolIndex = new(null);
        private readonly Subject<ReceiveActionData<double?>> _SetLoadLimit = new();
        private readonly Subject<ReceiveActionData<double?>> _SetDeflectionLimit = new();
        private readonly Subject<ReceiveActionData<double?>> _SetVibrationLimit = new();
        private readonly Subject<ReceiveActionData<double?>> _SetTemperatureLimit = new();

        public ReceiveAction<int?> CurrentToolIndex { get; }
        public ReceiveAction<string> StartRecording { get; }
        public ReceiveAction<Unit> StopRecording { get; }
        public ReceiveFunction<Unit, bool> ReadyToMachine { get; }
        public ReceiveFunction<Unit, double?> GetBatteryLevel { get; }
        public ReceiveAction<double?> SetLoadLimit { get; }
        public ReceiveAction<double?> SetDeflectionLimit { get; }
        public ReceiveAction<double?> SetVibrationLimit { get; }
        public ReceiveAction<double?> SetTemperatureLimit { get; }
        public ReceiveAction<double?> SetInCutSensitivity { get; }
        public ReceiveAction<Unit> ResetLoadOffset { get; }
        public ReceiveAction<Unit> MachineReset { get; }
        public ReceiveAction<Unit> SystemShutdownImminent { get; }
        public ReceiveAction<Unit> ClearAlarm { get; }

        public SendEventFunction LoadOutsideOfLimit { get; }
        public SendEventFunction VibrationOutsideOfLimit { get; }
        public SendEventFunction DeflectionOutsideOfLimit { get; }
        public SendEventFunction TemperatureOutsideOfLimit { get; }
        public SendEventFunction SupplyVoltageLow { get; }
        public SendEventFunction SystemUnavailable { get; }
        public SendEventFunction ClearAlarms { get; }

        /// <summary>
        /// A default id is replaced by a fresh random Guid. When the settings hold no entry for
        /// this Id, a new ServiceConfig is built and used only within this constructor.
        /// </summary>
        public RemoteApiClient(ISettingsManager settingsManager, Guid id = default)
        {
            Id = id == default ? Guid.NewGuid() : id;
            this.settingsManager = settingsManager;

            if (!settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config))
            {
                config = new ServiceConfig
                {
                    ServiceId = Id,
                    ServiceType = ServiceType,
                };
            }

            // The ??= writes an empty dictionary onto the config when it has none, so every lookup
            // below has a dictionary to read. A function missing from it counts as enabled; for
            // example {"SetLoadLimit": false} disables only that one action.
            var functionsConfig = config.EnabledFunctions ??= new Dictionary<string, bool>();

            // Each local function binds its own event name, so the request path matches the
            // property name, for example api/sendevent/LoadOutsideOfLimit.
            async Task<SendEventResult> sendLoadOutsideLimitFunc(int? channelIndex) => await SendEventAsync(nameof(LoadOutsideOfLimit), channelIndex);
            LoadOutsideOfLimit = new(isSupported: true, nameof(LoadOutsideOfLimit), sendLoadOutsideLimitFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(LoadOutsideOfLimit), true));

            async Task<SendEventResult> sendVibrationOutsideLimitFunc(int? channelIndex) => await SendEventAsync(nameof(VibrationOutsideOfLimit), channelIndex);
            VibrationOutsideOfLimit = new(isSupported: true, nameof(VibrationOutsideOfLimit), sendVibrationOutsideLimitFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(VibrationOutsideOfLimit), true));

            async Task<SendEventResult> sendDeflectionOutsideLimitFunc(int? channelIndex) => await SendEventAsync(nameof(DeflectionOutsideOfLimit), channelIndex);
            DeflectionOutsideOfLimit = new(isSupported: true, nameof(DeflectionOutsideOfLimit), sendDeflectionOutsideLimitFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(DeflectionOutsideOfLimit), true));

            async Task<SendEventResult> sendTemperatureOutsideLimitFunc(int? channelIndex) => await SendEventAsync(nameof(TemperatureOutsideOfLimit), channelIndex);
            TemperatureOutsideOfLimit = new(isSupported: true, nameof(TemperatureOutsideOfLimit), sendTemperatureOutsideLimitFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(TemperatureOutsideOfLimit), true));

            async Task<SendEventResult> sendSupplyVoltageLowFunc(int? channelIndex) => await SendEventAsync(nameof(SupplyVoltageLow), channelIndex);
            SupplyVoltageLow = new(isSupported: true, nameof(SupplyVoltageLow), sendSupplyVoltageLowFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(SupplyVoltageLow), true));

            async Task<SendEventResult> sendSystemUnavailableFunc(int? channelIndex) => await SendEventAsync(nameof(SystemUnavailable), channelIndex);
            SystemUnavailable = new(isSupported: true, nameof(SystemUnavailable), sendSystemUnavailableFunc, isEnabled: functionsConfig.GetValueOrDefault(nameof(SystemUnavailable), true));

            // Unsupported functions get no source and are always marked enabled; their enabled
            // flag is not read from the configuration.
            StartRecording = new(isSupported: false, name: nameof(StartRecording), receiveAction: null, isEnabled: true);
            StopRecording = new(isSupported: false, name: nameof(StopRecording), receiveAction: null, isEnabled: true);
            ReadyToMachine = new(isSupported: false, name: nameof(ReadyToMachine), receiveAction: null, isEnabled: true);
            SetLoadLimit = new(isSupported: true, name: nameof(SetLoadLimit), receiveAction: _SetLoadLimit, isEnabled: functionsConfig.GetValueOrDefault(nameof(SetLoadLimit), true));
            SetDeflectionLimit = new(isSupported: true, name: nameof(SetDeflectionLimit), receiveAction: _SetDeflectionLimit, isEnabled: functionsConfig.GetValueOrDefault(nameof(SetDeflectionLimit), true));
            SetVibrationLimit = new(isSupported: true, name: nameof(SetVibrationLimit), receiveAction: _SetVibrationLimit, isEnabled: functionsConfig.GetValueOrDefault(nameof(SetVibrationLimit), true));
            SetTemperatureLimit = new(isSupported: true, name: nameof(SetTemperatureLimit), receiveAction: _SetTemperatureLimit, isEnabled: functionsConfig.GetValueOrDefault(nameof(SetTemperatureLimit), true));
            SetInCutSensitivity = new(isSupported: false, name: nameof(SetInCutSensitivity), receiveAction: null, isEnabled: true);
            ResetLoadOffset = new(isSupported: false, name: nameof(ResetLoadOffset), receiveAction: null, isEnabled: true);
            MachineReset = new(isSupported: false, name: nameof(MachineReset), receiveAction: null, isEnabled: true);
            CurrentToolIndex = new(isSupported: true, name: nameof(CurrentToolIndex), receiveAction: _CurrentToolIndex, isEnabled: functionsConfig.GetValueOrDefault(nameof(CurrentToolIndex), true));

            // Assigning the property runs its setter, which publishes the value and sets the
            // Disabled status when false. A missing IsEnabled in the config means enabled.
            IsEnabled = config.IsEnabled is null ? true : config.IsEnabled.Value;
        }

        /// <summary>
        /// Returns a completed task at once; the actual connecting happens in WorkerTask on the
        /// thread pool, and the outcome arrives through ConnectionStatus.
        /// </summary>
        public Task ConnectAsync()
        {
            if (!IsEnabled)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
                return Task.CompletedTask;
            }

            ShouldBeConnected = true;

            // Only statuses that compare below Connecting start a worker, so repeated calls while
            // connecting or connected do nothing beyond setting ShouldBeConnected.
            if (ConnectionStatus < ExternalServiceStatus.Connecting)
            {
                if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
                {
                    connectCancellationTokenSource = new CancellationTokenSource();
                }

                var cancellationToken = connectCancellationTokenSource.Token;
                // Requires a settings entry whose SpecificConfig is RemoteApiSettings with a
                // non-empty BaseAddress. Otherwise the status becomes InvalidConfiguration and no
                // worker starts.
                if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config) && config.SpecificConfig is RemoteApiSettings apiSettings && !string.IsNullOrEmpty(apiSettings.BaseAddress))
                {
                    _httpClient = CreateHttpClient(new Uri(apiSettings.BaseAddress));
                    // Each start gets a new stop source. Task.Run also receives the connect token,
                    // so a cancellation before the task is scheduled keeps the worker from running
                    // at all.
                    _stopSource = new CancellationTokenSource();
                    // Run in the thread pool to minimize main thread work
                    _ = Task.Run(async () => await WorkerTask(_stopSource.Token), cancellationToken);
                }
                else
                {
                    ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Create a new HttpClient with a timeout of 1000 milliseconds.
        /// </summary>
        static HttpClient CreateHttpClient(Uri baseAddress)
        {
            SocketsHttpHandler handler = new()
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            };

            HttpClient result = new(handler)
            {
                BaseAddress = baseAddress,
                Timeout = TimeSpan.FromSeconds(1)
            };

            return result;
        }

        /// <summary>
        /// Runs once per connect: one health check, one initial fetch, then a polling loop that
        /// lasts until stopToken is cancelled. A failed first health check ends the worker without
        /// a retry.
        /// </summary>
        private async Task WorkerTask(CancellationToken stopToken)
        {
            ConnectionStatus = ExternalServiceStatus.Connecting;

            // Recreates the connect token source in case DisconnectAsync cleared it between
            // ConnectAsync and the start of this task.
            if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
            {
                connectCancellationTokenSource = new CancellationTokenSource();
            }

            var cancellationToken = connectCancellationTokenSource.Token;

            if (!await IsApiHealthy(cancellationToken))
            {
                // A cancelled check means a disconnect was requested, so it reports Disconnected;
                // any other failure reports Unavailable.
                ConnectionStatus = cancellationToken.IsCancellationRequested ? ExternalServiceStatus.Disconnected : ExternalServiceStatus.Unavailable;
                return;
            }

            ConnectionStatus = ExternalServiceStatus.Connected;
            _apiWasHealthy = true;

            await InitializeFromApiAsync(cancellationToken);

            if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config) && config.SpecificConfig is RemoteApiSettings apiSettings)
            {
                // Without a PollingInterval the status ends as InvalidConfiguration, even though
                // the health check and the initial fetch already ran and briefly reported
                // Connected.
                if (apiSettings.PollingInterval.HasValue)
                {
                    using PeriodicTimer timer = new(apiSettings.PollingInterval.Value);
                    // WaitForNextTickAsync waits for the next interval and returns false once the
                    // timer is disposed. Cancelling stopToken ends the waiting.
                    while (!stopToken.IsCancellationRequested && (await timer.WaitForNextTickAsync(stopToken)))
                    {
                        if (await IsApiHealthy(stopToken))
                        {
                            if (!_apiWasHealthy)
                                ConnectionStatus = ExternalServiceStatus.Connected;
                            _apiWasHealthy = true;

                            // For each endpoint the predicate first records the timestamp, and the
                            // value is pushed only if that timestamp is newer. The five endpoints
                            // are fetched one after another, each bounded by the one-second
                            // timeout.
                            await UpdateFromApiAsync<ActiveToolResponse>("api/activetool/1", r => _CurrentToolIndex.OnNext(new(r.ToolIndex)), r => TryUpdateLastReceived(nameof(CurrentToolIndex), r.Timestamp), stopToken);
                            await UpdateFromApiAsync<LimitResponse>("api/limit/load", r => _SetLoadLimit.OnNext(new(r.Value)), r => TryUpdateLastReceived(nameof(SetLoadLimit), r.Timestamp), stopToken);
                            await UpdateFromApiAsync<LimitResponse>("api/limit/deflection", r => _SetDeflectionLimit.OnNext(new(r.Value)), r => TryUpdateLastReceived(nameof(SetDeflectionLimit), r.Timestamp), stopToken);
                            await UpdateFromApiAsync<LimitResponse>("api/limit/vibration", r => _SetVibrationLimit.OnNext(new(r.Value)), r => TryUpdateLastReceived(nameof(SetVibrationLimit), r.Timestamp), stopToken);
                            await UpdateFromApiAsync<LimitResponse>("api/limit/temperature", r => _SetTemperatureLimit.OnNext(new(r.Value)), r => TryUpdateLastReceived(nameof(SetTemperatureLimit), r.Timestamp), stopToken);

                        }
                        else
                        {
                            if (_apiWasHealthy)
                                ConnectionStatus = ExternalServiceStatus.Unavailable;
                            _apiWasHealthy = false;
                        }
                    }
                }
                else
                {
                    ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
                }
            }
            else
            {
                ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
            }
        }

        /// <summary>
        /// Pushes the current tool index, but for the four limits it only records timestamps,
        /// because the destination is null. Limits already on the server at connect time are
        /// therefore not emitted; a limit reaches subscribers only when a later poll returns a
        /// newer timestamp.
        /// </summary>
        private async Task InitializeFromApiAsync(CancellationToken stopToken)
        {
            await UpdateFromApiAsync<ActiveToolResponse>("api/activetool/1", r => _CurrentToolIndex.OnNext(new(r.ToolIndex)), r => TryUpdateLastReceived(nameof(CurrentToolIndex), r.Timestamp), stopToken);
            await UpdateFromApiAsync<LimitResponse>("api/limit/load", default, r => TryUpdateLastReceived(nameof(SetLoadLimit), r.Timestamp), stopToken);
            await UpdateFromApiAsync<LimitResponse>("api/limit/deflection", default, r => TryUpdateLastReceived(nameof(SetDeflectionLimit), r.Timestamp), stopToken);
            await UpdateFromApiAsync<LimitResponse>("api/limit/vibration", default, r => TryUpdateLastReceived(nameof(SetVibrationLimit), r.Timestamp), stopToken);
            await UpdateFromApiAsync<LimitResponse>("api/limit/temperature", default, r => TryUpdateLastReceived(nameof(SetTemperatureLimit), r.Timestamp), stopToken);
        }

        /// <summary>
        /// Any non-success status code makes EnsureSuccessStatusCode throw HttpRequestException,
        /// which yields false. The timeout filter must stay before the general
        /// OperationCanceledException catch, or timeouts would be logged as cancellations.
        /// </summary>
        private async Task<bool> IsApiHealthy(CancellationToken stopToken = default)
        {
            try
            {
                if (_httpClient == null)
                    return false;
                var result = await _httpClient.GetAsync("api/health", stopToken);

                result.EnsureSuccessStatusCode();

                return true;
            }
            catch (OperationCanceledException c) when (c.InnerException is TimeoutException)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Remote API Client: Timeout connect to API. ({0})", c.Message);
                return false;
            }
            catch (OperationCanceledException)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Remote API Client: Cancel connect to API.");
                return false;
            }
            catch (HttpRequestException http)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"Remote API Client: Unable to connect to API. {http.HttpRequestError} - {http.Message}");

                return false;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so one failing endpoint does not stop the fetches after
        /// it. A JSON null body is skipped. The predicate runs before the destination and has its
        /// own side effect, such as storing a timestamp, even when the destination is null.
        /// </summary>
        private async Task UpdateFromApiAsync<T>(string endpoint, Action<T>? updateDestination, Predicate<T> shouldUpdateDestination, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            try
            {
                if (_httpClient == null)
                    return;
                var result = await _httpClient.GetFromJsonAsync<T>(endpoint, cancellationToken);

                // Because of short-circuiting, the timestamp is recorded only for non-null
                // results.
                if (result is not null && shouldUpdateDestination(result))
                {
                    updateDestination?.Invoke(result);
                }
            }
            catch (OperationCanceledException e)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "API operation canceled: {0}", e.Message);
            }
            catch (HttpRequestException http)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, $"API error: {http.HttpRequestError} - {http.Message}");
            }
            catch (JsonException je)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "API error: " + je.Message);

            }
        }

        /// <summary>
        /// Returns Disconnected for any status below Connected without touching the network.
        /// Otherwise it sends a bodyless PUT and maps success to Success and every caught failure
        /// to Failed.
        /// </summary>
        private async Task<SendEventResult> SendEventAsync(string name, int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }

            // Before the first connect, or after a disconnect, there is no stop source and the
            // default token, which never cancels, is used.
            var stopToken = _stopSource?.Token ?? default;

            if (stopToken.IsCancellationRequested)
            {
                return SendEventResult.Failed;
            }

            try
            {
                if (_httpClient == null)
                    return SendEventResult.Failed;
                using var response = await _httpClient.PutAsync($"api/sendevent/{name}", null, stopToken);
                response.EnsureSuccessStatusCode();
                return SendEventResult.Success;
            }
            catch (OperationCanceledException e)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "API operation canceled: {0}", e.Message);
                return SendEventResult.Failed;
            }
            catch (HttpRequestException http)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, $"API error: {http.HttpRequestError} - {http.Message}");

                return SendEventResult.Failed;
            }
        }

        /// <summary>
        /// On the first sighting of a key it adds the value and returns true. After that, only a
        /// strictly later value wins: with stored time t1, passing t1 again returns false and
        /// changes nothing, while any t2 after t1 is stored and returns true.
        /// </summary>
        private bool TryUpdateLastReceived(string key, DateTime value)
        {
            if (_lastReceived.TryGetValue(key, out var stored))
            {
                if (value > stored)
                {
                    _lastReceived[key] = value;
                    return true;
                }
                return false;
            }
            else
            {
                return _lastReceived.TryAdd(key, value);
            }
        }

        private string GetName()
        {
            if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out var config))
            {
                if (config.Name is not null)
                    return config.Name;
                if (config.SpecificConfig is RemoteApiSettings specificConfig && !string.IsNullOrWhiteSpace(specificConfig.BaseAddress))
                {
                    return $"Remote API - {specificConfig.BaseAddress}";
                }
            }

            return "Remote API*";
        }

        public string Name => GetName();
        ExternalServiceStatus connectionStatus = ExternalServiceStatus.Disconnected;

        /// <summary>
        /// The setter raises ConnectionStatusChanged on every assignment, even when the new value
        /// equals the old one, so handlers can receive repeated events such as Disabled followed by
        /// Disabled.
        /// </summary>
        public ExternalServiceStatus ConnectionStatus
        {
            get => connectionStatus; private set
            {
                var old = connectionStatus;
                connectionStatus = value;
                OnConnectionStatusChanged(old, value);
            }
        }
        public Guid Id { get; }

        void OnConnectionStatusChanged(ExternalServiceStatus oldStatus, ExternalServiceStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<ExternalServiceStatus>(oldStatus, newStatus));
        }

        public event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>>? ConnectionStatusChanged;

        /// <summary>
        /// Reports Disconnecting first, cancels the connect phase, then awaits cancellation of the
        /// polling and send token before disposing the client. Only after that does it report
        /// Disconnected.
        /// </summary>
        public async Task DisconnectAsync()
        {
            ShouldBeConnected = false;
            ConnectionStatus = ExternalServiceStatus.Disconnecting;
            connectCancellationTokenSource?.Cancel();
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;

            if (_stopSource != null)
            {
                await _stopSource.CancelAsync();
                _stopSource.Dispose();
                _stopSource = null;
            }
            _httpClient?.Dispose();
            _httpClient = null;

            ConnectionStatus = ExternalServiceStatus.Disconnected;
        }

        bool _IsEnabled;
        /// <summary>
        /// Setting the value passes it to SetAllServiceEnabled, sets the Disabled status when it is
        /// false, then publishes it on isEnabledSubject, which does not replay values to later
        /// subscribers.
        /// </summary>
        public bool IsEnabled
        {
            get => _IsEnabled;
            private set
            {
                _IsEnabled = value;
                (this as ICanSetServiceEnabled)?.SetAllServiceEnabled(IsEnabled);

                if (!IsEnabled)
                    ConnectionStatus = ExternalServiceStatus.Disabled;

                isEnabledSubject.OnNext(value);
            }
        }
        readonly Subject<bool> isEnabledSubject = new();
        public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

        /// <summary>
        /// Does nothing when already enabled; otherwise it enables and then starts a connection
        /// attempt.
        /// </summary>
        public async Task EnableAsync()
        {
            if (IsEnabled)
            {
                return;
            }
            IsEnabled = true;
            await ConnectAsync();
        }

        /// <summary>
        /// The Disabled status is set even when the service is already disabled. When enabled, the
        /// status goes Disabled, then Disconnecting, then Disconnected, and ends at Disabled again
        /// through the IsEnabled setter.
        /// </summary>
        public async Task DisableAsync()
        {
            ConnectionStatus = ExternalServiceStatus.Disabled;

            if (!IsEnabled)
                return;

            await DisconnectAsync();
            IsEnabled = false;
        }
    }
}
