using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;


namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mock
{
    public class MockExternalService : IExternalService, IReceiveToolIndex, ICanSetServiceEnabled, ISendEvent
    {
        private readonly ISettingsManager settingsManager;
        public const string ServiceTypeGuidString = "9b07f81e-34eb-41a4-b2cf-61ce676f7b44";
        private ExternalServiceStatus connectionStatus;
        private CancellationTokenSource? connectCancellationTokenSource;
        /// <summary>Unique ID to identify the external service instance.</summary>
        public Guid Id { get; }

        /// <summary>GUID representing the type of the external service.</summary>
        public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);

        public string Name => GetName();

        /// <summary>Indicates whether the service should be connected or not. The service
        /// may be out of sync with this property for a while, but it should be possible
        /// to poll the status until it's connected.</summary>
        public bool ShouldBeConnected { get; private set; }

        /// <summary>Indicates whether the service should be included in watchdog.</summary>
        public bool IsIncludedInWatchdog { get; set; }

        /// <summary>Indicates whether recording on this service is enabled.</summary>
        public bool IsRecordingEnabled { get; set; }

        /// <summary>Clock data sources of the external service.</summary>
        public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources { get; }

        /// <summary>Gets the receive action for receiving the current tool index.</summary>
        public ReceiveAction<int?> CurrentToolIndex { get; }

        /// <summary>Gets or sets the connection status of the external service.</summary>
        public ExternalServiceStatus ConnectionStatus
        {
            get => connectionStatus;
            private set
            {
                ExternalServiceStatus oldStatus = connectionStatus;
                connectionStatus = value;
                OnConnectionStatusChanged(oldStatus, value);
            }
        }

        /// <summary>Gets the send event function to send alarm load outside of limit.</summary>
        public SendEventFunction LoadOutsideOfLimit { get; }

        /// <summary>Gets the send event function to send alarm vibration outside of limit.</summary>
        public SendEventFunction VibrationOutsideOfLimit { get; }

        /// <summary>Gets the send event function to send alarm deflection outside of limit.</summary>
        public SendEventFunction DeflectionOutsideOfLimit { get; }

        /// <summary>Gets the send event function to send alarm temperature outside of limit.</summary>
        public SendEventFunction TemperatureOutsideOfLimit { get; }

        /// <summary>Gets the send event function to send supply voltage low alarm.</summary>
        public SendEventFunction SupplyVoltageLow { get; }

        /// <summary>Gets the send event function to send system unavailable alarm.</summary>
        public SendEventFunction SystemUnavailable { get; }

        /// <summary>Gets the send event function to clear alarms.</summary>
        public SendEventFunction ClearAlarms { get; }
        private void OnConnectionStatusChanged(ExternalServiceStatus oldStatus, ExternalServiceStatus newStatus)
            => ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<ExternalServiceStatus>(oldStatus, newStatus));
        public event EventHandler<ValueChangedEventArgs<ExternalServiceStatus>>? ConnectionStatusChanged;

        /// <summary>Backing field for <see cref="IsEnabled"/>.</summary>
        private bool _IsEnabled;

        /// <summary>Constructor to be called from the external connectivity factory (communicates with settings etc).</summary>
        public MockExternalService(ISettingsManager settingsManager, Guid id = default) : this(id)
        {
            this.settingsManager = settingsManager;

            // Load from settings if exists, otherwise use default
            if (!settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(Id.ToString(), out ServiceConfig? serviceConfig)) serviceConfig = new ServiceConfig { ServiceId = Id, ServiceType = ServiceType };
            if (serviceConfig.IsEnabled.HasValue)
            {
                IsEnabled = serviceConfig.IsEnabled.Value;
            }
            else
            {
                IsEnabled = true;
            }
        }

        /// <summary>Creates a new instance of the <see cref="MockExternalService"/> class.</summary>
        /// <param name="id">Optional ID of the external service (otherwise randomized). Useful for testing.</param>
        public MockExternalService(Guid id = default)
        {
            Id = id == default ? Guid.NewGuid() : id;
            CurrentToolIndex = new ReceiveAction<int?>(false, nameof(CurrentToolIndex), null, true);
            TemperatureOutsideOfLimit = new SendEventFunction(true, nameof(TemperatureOutsideOfLimit), SendTemperatureOutsideOfLimitAsync, true);
            IsEnabled = true;
        }

        /// <summary>Connects the external service asynchronously.</summary>
        public async Task ConnectAsync()
        {
            if (!IsEnabled)
            {
                ConnectionStatus = ExternalServiceStatus.Disabled;
                return;
            }
            if (ConnectionStatus == ExternalServiceStatus.Connected) return;
            ShouldBeConnected = true;

            // Make sure we have a non-cancelled token source
            if (connectCancellationTokenSource == null ||
                connectCancellationTokenSource.IsCancellationRequested)
            {
                connectCancellationTokenSource = new CancellationTokenSource();
            }

            CancellationToken connectCancellationToken = connectCancellationTokenSource.Token;

            ConnectionStatus = ExternalServiceStatus.Connecting;
            await Task.Delay(100, connectCancellationToken);
            ConnectionStatus = ExternalServiceStatus.Connected;
            await Task.Delay(100, connectCancellationToken);

            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;
        }

        /// <summary>Disconnects the external service asynchronously.</summary>
        public async Task DisconnectAsync()
        {
            ShouldBeConnected = false;
            ConnectionStatus = ExternalServiceStatus.Disconnecting;
            connectCancellationTokenSource?.Cancel();
            connectCancellationTokenSource?.Dispose();
            connectCancellationTokenSource = null;
            await Task.Delay(100);
            ConnectionStatus = ExternalServiceStatus.Disconnected;
            await Task.Delay(100);
        }

        private string GetName()
        {
            if (settingsManager != null)
            {
                var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
                if (settings.ServiceConfigs.TryGetValue(Id.ToString(), out ServiceConfig? serviceConfig) && serviceConfig.Name != null)
                {
                    return serviceConfig.Name;
                }
            }
            return $"Mock External Service {Id.ToString().Substring(0, 2)}";
        }
        public bool IsEnabled
        {
            get => _IsEnabled;
            private set
            {
                _IsEnabled = value;

                (this as ICanSetServiceEnabled)?.SetAllServiceEnabled(IsEnabled);

                if (!IsEnabled)
                {
                    ConnectionStatus = ExternalServiceStatus.Disabled;
                }

                isEnabledSubject.OnNext(value);
            }
        }

        private readonly Subject<bool> isEnabledSubject = new Subject<bool>();
        public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

        public async Task EnableAsync()
        {
            if (IsEnabled)
                return;

            IsEnabled = true;
            await ConnectAsync();
        }

        public async Task DisableAsync()
        {
            ConnectionStatus = ExternalServiceStatus.Disabled;
            if (!IsEnabled)
                return;

            await DisconnectAsync();

            IsEnabled = false;
        }

        private async Task<SendEventResult> SendTemperatureOutsideOfLimitAsync(int? channelIndex = null)
        {
            if (ConnectionStatus < ExternalServiceStatus.Connected)
            {
                return SendEventResult.Disconnected;
            }
            await Task.Delay(100);
            return SendEventResult.Success;
        }

    }

    public class MockExternalServiceSettings
    {
        public MockExternalServiceSettings()
        {
        }
    }
}
