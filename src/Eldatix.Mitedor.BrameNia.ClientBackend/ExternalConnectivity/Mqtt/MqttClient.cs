/*
 * Connects to an MQTT broker named in this service's settings, publishes local measurement values
 * under a configurable base topic, and turns subscribed HF and LF JSON messages into per-signal
 * data sources with matching clock sources. ConnectAsync reads the MqttClientSettings, connects,
 * builds data sources for configured streams and subscribes to HfSubject and LfSubject.
 * ApplicationMessageReceivedAsync routes each incoming message by topic to the HF or LF handler.
 * The first message for each clock records its signal names, and SetupSendStreaming then rebuilds
 * the data sources and syncs them back to settings. DisconnectAsync disposes the sources, clears
 * the discovery state and ends the broker session, while the Send methods publish only while the
 * status is Connected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Exceptions;
using ProtoBuf;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.HighFrequency;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.LowFrequency;
using ValueChangedEventArgs = Eldatix.Mitedor.Common.ValueChangedEventArgs<Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.ExternalServiceStatus>;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;

public class MqttClient : IExternalService, IReceiveDataStream, ICanSetServiceEnabled, ISendDataStream {
	public const string ServiceTypeGuidString = "2fc89455-edc9-4927-9d2b-6aa76898de40";
	/// <summary>
	/// Parsed from the constant on every read; the constructor uses it to tag a newly built config.
	/// </summary>
	public Guid ServiceType => Guid.Parse(ServiceTypeGuidString);
	/// <summary>
	/// ConnectAsync sets this to true once enabled and DisconnectAsync clears it; the
	/// unexpected-disconnect handler sets it back to true after tearing down, so the state still
	/// records that a connection is wanted.
	/// </summary>
	public bool ShouldBeConnected { get; private set; }
	public bool IsIncludedInWatchdog { get; set; }

	public bool IsRecordingEnabled { get; set; }

	/// <summary>
	/// Builds a new dictionary on each read, so a caller holding the result does not see clocks the
	/// HF or LF handlers add later.
	/// </summary>
	public IReadOnlyDictionary<string, ISingleDataSource<long>> ClockDataSources =>
		clockDataSources.ToDictionary(kv => kv.Key, kv => (ISingleDataSource<long>)kv.Value).AsReadOnly();

	/// <summary>
	/// Keyed by clock name: the single HF clock, or one LF clock per sub-topic. Each point pairs
	/// the machine-time offset in ticks with the local receive time stored via DateTime.ToBinary,
	/// which the handlers read back through Index.
	/// </summary>
	readonly Dictionary<string, DataSource<long>> clockDataSources = new();

	// This will be overwritten when the settings are loaded, so this value is only temporary
	string baseTopic = "no-config-base-topic";

	readonly ISettingsManager settingsManager;
	readonly ICurrentToolService currentToolService;

	MqttClientFactory? mqttFactory;
	IMqttClient? mqttClient;

	MqttClientSettings? mqttClientSettings;

	bool isSerialNumberIncludedInTopic;

	/// <summary>
	/// Replaced only in ConnectAsync, and only when a non-empty BaseTopic is configured; otherwise
	/// CreatePayload keeps sending plain numbers.
	/// </summary>
	MqttStreamingDataFormat streamingDataFormat = MqttStreamingDataFormat.NumberOnly;

	/// <summary>
	/// Holds the settings-update subscription made on each connect; DisconnectAsync disposes it and
	/// sets it to null, so the next connect starts a fresh collection.
	/// </summary>
	CompositeDisposable? disposables;

	/// <summary>
	/// Recreated on connect when it is absent or already cancelled; DisconnectAsync cancels it,
	/// which aborts a connect or subscribe that is still awaiting the broker.
	/// </summary>
	CancellationTokenSource? connectCancellationTokenSource;
	ExternalServiceStatus connectionStatus = ExternalServiceStatus.Disconnected;
	/// <summary>
	/// Backs DataSources. SetupSendStreaming rebuilds it wholesale and disconnect empties it, and
	/// dataSourcesUpdated fires after each change.
	/// </summary>
	readonly List<ReceiveDataStreamInfo> dataSources = [];
	readonly Subject<Unit> dataSourcesUpdated = new();

	bool _IsEnabled;

	readonly Subject<bool> isEnabledSubject = new();

	/// <summary>
	/// Maps each signal name to the clock it belongs to, filled as HF and LF messages reveal
	/// signals. It survives SetupSendStreaming rebuilds and is cleared only on disconnect, so every
	/// signal discovered during a connection gets a data source on each rebuild.
	/// </summary>
	readonly Dictionary<string, string> receivedSignalNamesWithClockSourceId = new();
	/// <summary>
	/// Holds the first parsed Set.Time for each LF clock; LF timestamps are ticks relative to it. A
	/// key being present also marks that LF sub-topic as already discovered.
	/// </summary>
	readonly Dictionary<string, DateTime> clockReferences = new();
	/// <summary>
	/// Maps a signal name to the source that receives its values; both handlers skip names that are
	/// missing here.
	/// </summary>
	readonly Dictionary<string, DataSource<double>> signalDataSources = new();

	/// <summary>
	/// Loads this id's service config, or builds a fresh one carrying the id and type. Missing
	/// EnabledFunctions and period maps are created on that object, so the lookups below never hit
	/// null. Each send function takes its enabled flag from EnabledFunctions and its minimum period
	/// from the period map, falling back to the default value and to zero.
	/// </summary>
	public MqttClient(ISettingsManager settingsManager, ICurrentToolService currentToolService, Guid id = default) {
		// A default Guid means no id was supplied, so a new one is generated.
		Id = id == default ? Guid.NewGuid() : id;

		this.settingsManager = settingsManager;
		this.currentToolService = currentToolService;

		var config = settingsManager
			.GetSettings<ExternalConnectivitySettings>()
			.ServiceConfigs
			.TryGetValue(Id.ToString(), out var settings)
			? settings
			: new() {
				ServiceId = Id, ServiceType = ServiceType
			};

		config.EnabledFunctions ??= new();
		var enabledFunctions = config.EnabledFunctions;

		config.SendDataMinimumPeriodBetweenUpdates ??= new();
		var sendDataMinimumPeriodBetweenUpdates = config.SendDataMinimumPeriodBetweenUpdates;

		Temperature = new(
			isSupported: true,
			nameof(Temperature),
			SendTemperature,
			enabledFunctions.GetValueOrDefault(nameof(Temperature)),
			new(),
			ExternalFunctionClassification.SendDataStream,
			sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Temperature), TimeSpan.Zero)
		);
		Load = new(
			isSupported: true,
			nameof(Load),
			SendLoad,
			enabledFunctions.GetValueOrDefault(nameof(Load)),
			new(),
			ExternalFunctionClassification.SendDataStream,
			sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Load), TimeSpan.Zero)
		);
		SurfaceFinish = new(
			isSupported: true,
			nameof(SurfaceFinish),
			SendSurfaceFinish,
			enabledFunctions.GetValueOrDefault(nameof(SurfaceFinish)),
			new(),
			ExternalFunctionClassification.SendDataStream,
			sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(SurfaceFinish), TimeSpan.Zero)
		);

		Vibration = new(
			isSupported: true,
			nameof(Vibration),
			SendVibration,
			enabledFunctions.GetValueOrDefault(nameof(Vibration)),
			new(),
			ExternalFunctionClassification.SendDataStream,
			sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(nameof(Vibration), TimeSpan.Zero)
		);

		// A missing IsEnabled counts as enabled. Assigning the property here already runs the
		// setter's side effects, including Disabled status when the value is false.
		IsEnabled = config.IsEnabled.HasValue ? config.IsEnabled.Value : true;
	}

	/// <summary>
	/// Settings are read on every call, so the name follows config edits. The configured Name wins,
	/// then 'MQTT - ' plus the broker address, then 'MQTT*' when neither is set.
	/// </summary>
	string GetName() {
		if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(
			    Id.ToString(),
			    out var serviceConfig
		    ) &&
		    serviceConfig.Name != null) {
			return serviceConfig.Name;
		}

		// serviceConfig is null when the id had no entry, so the pattern fails and the generic
		// name is used.
		if (serviceConfig?.SpecificConfig is MqttClientSettings mqttConfig &&
		    !string.IsNullOrWhiteSpace(mqttConfig.BaseAddress))
			return $"MQTT - {mqttConfig.BaseAddress}";

		return "MQTT*";
	}

	public string Name => GetName();

	public ExternalServiceStatus ConnectionStatus {
		get => connectionStatus;
		// Raises ConnectionStatusChanged on every assignment, even when the value is unchanged.
		private set {
			var oldStatus = connectionStatus;
			connectionStatus = value;
			OnConnectionStatusChanged(oldStatus, value);
		}
	}

	public Guid Id { get; }

	void OnConnectionStatusChanged(ExternalServiceStatus oldStatus, ExternalServiceStatus newStatus) =>
		ConnectionStatusChanged?.Invoke(this, new(oldStatus, newStatus));


	public event EventHandler<ValueChangedEventArgs>? ConnectionStatusChanged;

	public SendDataInfo<LongIndexedValue<double>> Temperature { get; }
	public SendDataInfo<LongIndexedValue<double>> Load { get; }
	public SendDataInfo<LongIndexedValue<double>> Deflection { get; }
	public SendDataInfo<LongIndexedValue<double>> SurfaceFinish { get; }
	public SendDataInfo<LongIndexedValue<double>> Vibration { get; }
	public SendDataInfo<LongIndexedValue<double>> ToolLevelAngle { get; }

	public IReadOnlyList<ReceiveDataStreamInfo> DataSources => dataSources.AsReadOnly();

	public IObservable<Unit> DataSourcesUpdated => dataSourcesUpdated;

	public async Task ConnectAsync() {
		// Recreated here because DisconnectAsync sets it to null.
		disposables ??= [];
		if (!IsEnabled) {
			ConnectionStatus = ExternalServiceStatus.Disabled;
			return;
		}

		ShouldBeConnected = true;
		// Returns when the status compares at or above Connecting, so an overlapping call does not
		// open a second client.
		if (ConnectionStatus >= ExternalServiceStatus.Connecting)
			return;

		ConnectionStatus = ExternalServiceStatus.Connecting;
		if (connectCancellationTokenSource == null || connectCancellationTokenSource.IsCancellationRequested)
			connectCancellationTokenSource = new();
		var cancellationToken = connectCancellationTokenSource.Token;

		var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();

		// Each settings update reapplies the configured stream type and unit to existing data
		// sources.
		var settingsUpdatedDisposable = settings.UpdatedObservable.Subscribe(_ => {
			UpdateDataSources();
		});
		disposables.Add(settingsUpdatedDisposable);


		// Requires this id's config with MqttClientSettings and a non-empty BaseAddress; otherwise
		// the status becomes InvalidConfiguration and nothing connects.
		if (!settings.ServiceConfigs.TryGetValue(Id.ToString(), out var genericSettings) ||
		    genericSettings.SpecificConfig is not MqttClientSettings
			    { BaseAddress: not null and not "" } configuration) {
			ConnectionStatus = ExternalServiceStatus.InvalidConfiguration;
			return;
		}

		mqttClientSettings = configuration;
		// The streaming format is read only together with a non-empty BaseTopic; a missing
		// StreamingDataFormat becomes the enum's default value.
		if (!string.IsNullOrEmpty(configuration.BaseTopic)) {
			baseTopic = configuration.BaseTopic;
			streamingDataFormat = configuration.StreamingDataFormat.GetValueOrDefault();
		}


		isSerialNumberIncludedInTopic = configuration.IsSerialNumberIncludedInTopic ?? false;
		mqttFactory = new();
		mqttClient = mqttFactory.CreateMqttClient();


		var optionsBuilder = new MqttClientOptionsBuilder()
			.WithTcpServer(configuration.BaseAddress, configuration.Port);

		// Credentials are sent only when both username and password are non-empty.
		if (!string.IsNullOrEmpty(configuration.Username) && !string.IsNullOrEmpty(configuration.Password)) {
			optionsBuilder = optionsBuilder.WithCredentials(configuration.Username, configuration.Password);
		}

		var mqttClientOptions = optionsBuilder.Build();

		try {
			var connectionResult = await mqttClient.ConnectAsync(mqttClientOptions, cancellationToken);
			if (connectionResult.ResultCode == MqttClientConnectResultCode.Success) {
				// The disconnect handler is attached only after a successful connect;
				// DisconnectAsync detaches it.
				mqttClient.DisconnectedAsync += MqttClient_DisconnectedAsync;
				ConnectionStatus = ExternalServiceStatus.Connected;

				// Configured streams get data sources before the subscriptions are made, so values
				// for configured signal names have a target.
				TrySetupDatasourcesFromSettings();

				if (!string.IsNullOrEmpty(mqttClientSettings.HfSubject)) {
					await AddSubscriptionAsync(mqttClientSettings.HfSubject, cancellationToken);
				}

				if (!string.IsNullOrEmpty(mqttClientSettings.LfSubject)) {
					//Add a plus to the subject so it will subscribe to all subtopics
					var lfSubscribeString = mqttClientSettings.LfSubject;
					// Example: 'machine/lf' and 'machine/lf/' both become 'machine/lf/+', and a
					// filter already ending in '+' is kept as it is.
					if (!lfSubscribeString.EndsWith('+')) {
						if (!lfSubscribeString.EndsWith(Char.Parse("/"))) {
							lfSubscribeString += "/";
						}

						lfSubscribeString += "+";
					}

					await AddSubscriptionAsync(lfSubscribeString, cancellationToken);
				}
			} else {
				// A non-success result code leaves the status at Error; the client objects stay
				// until DisconnectAsync releases them.
				ConnectionStatus = ExternalServiceStatus.Error;
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to create MQTT client: {0}", e.Message);
			}

			ConnectionStatus = ExternalServiceStatus.Error;
		}
	}

	/// <summary>
	/// Runs a full DisconnectAsync to release all state, then restores ShouldBeConnected, which
	/// that call cleared.
	/// </summary>
	async Task MqttClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg) {
		if (Log.CheckLogLevel(LogLevel.Warning)) {
			Log.Write(LogLevel.Warning, "MQTT client disconnected unexpectedly: {0}", arg.Reason);
		}

		await DisconnectAsync();
		ShouldBeConnected = true;
	}

	/// <summary>
	/// Releases resources in order: cancellation and subscriptions first, then the data sources
	/// with a dataSourcesUpdated notice so listeners drop them, then the discovery state so the
	/// next first message rediscovers signals, and finally the broker session.
	/// </summary>
	public async Task DisconnectAsync() {
		disposables?.Dispose();
		disposables = null;

		ShouldBeConnected = false;
		ConnectionStatus = ExternalServiceStatus.Disconnecting;
		connectCancellationTokenSource?.Cancel();
		connectCancellationTokenSource?.Dispose();
		connectCancellationTokenSource = null;
		subscriptions.Clear();

		foreach (var dataSource in signalDataSources.Values.ToList()) {
			dataSource?.Dispose();
		}

		signalDataSources.Clear();
		foreach (var receivedDataStreamInfo in dataSources.ToList()) {
			receivedDataStreamInfo.Dispose();
		}

		dataSources.Clear();
		dataSourcesUpdated.OnNext(Unit.Default);

		foreach (var dataSource in clockDataSources.Values.ToList()) {
			dataSource?.Dispose();
		}

		clockDataSources.Clear();
		clockReferences.Clear();
		receivedSignalNamesWithClockSourceId.Clear();
		// Reset so the next HF message rediscovers its signals and recreates the HF clock.
		isFirstHfDataReceived = false;

		if (mqttFactory != null && mqttClient != null) {
			// Both handlers are removed before disconnecting, so no message callback runs against
			// cleared state and the disconnect callback does not re-enter this method.
			mqttClient.ApplicationMessageReceivedAsync -= ApplicationMessageReceivedAsync;
			mqttClient.DisconnectedAsync -= MqttClient_DisconnectedAsync;

			var mqttClientDisconnectOptions = mqttFactory.CreateClientDisconnectOptionsBuilder().Build();
			try {
				await mqttClient.DisconnectAsync(mqttClientDisconnectOptions, CancellationToken.None);
			} catch (MqttClientNotConnectedException e) {
				if (Log.CheckLogLevel(LogLevel.Warning)) {
					Log.Write(LogLevel.Warning, "Failed to disconnect MQTT client: {0}", e.Message);
				}
			}
		}

		mqttClient?.Dispose();
		mqttClient = null;
		mqttFactory = null;
		ConnectionStatus = ExternalServiceStatus.Disconnected;
	}

	public bool IsEnabled {
		get => _IsEnabled;
		// Passes the flag to SetAllServiceEnabled, forces Disabled status when the flag is false,
		// then publishes the value on IsEnabledObservable.
		private set {
			_IsEnabled = value;
			((ICanSetServiceEnabled)this)?.SetAllServiceEnabled(IsEnabled);

			if (!IsEnabled) {
				ConnectionStatus = ExternalServiceStatus.Disabled;
			}

			isEnabledSubject.OnNext(value);
		}
	}

	public IObservable<bool> IsEnabledObservable => isEnabledSubject.AsObservable();

	public async Task EnableAsync() {
		// Returns at once when already enabled, so an enabled service is not reconnected here.
		if (IsEnabled)
			return;

		IsEnabled = true;
		await ConnectAsync();
	}

	public async Task DisableAsync() {
		// Status becomes Disabled even when the service is already disabled. Otherwise the service
		// disconnects first, which sets Disconnected, and clearing the flag then sets Disabled
		// again.
		ConnectionStatus = ExternalServiceStatus.Disabled;
		if (!IsEnabled)
			return;

		await DisconnectAsync();
		IsEnabled = false;
	}

	// BFC
	const string BfcHfSignalNameFormat = "HF_{0}";
	const string BfcHfClockSignalName = "BFC_HF_Clock";
	/// <summary>
	/// False until the first HF message of a connection is parsed; it gates HF discovery so that
	/// discovery runs once per connection.
	/// </summary>
	bool isFirstHfDataReceived;

	const string BfcLfSignalNameFormat = "LF_{0}_{1}";
	const string BfcLfClockSignalNameFormat = "BFC_LF_Clock_{0}";

	/// <summary>
	/// Topics with a granted subscription. The message handler is attached when the first topic is
	/// added and detached when the last is removed.
	/// </summary>
	List<string> subscriptions = new();

	private Task ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e) {
		// Receive time is taken before any parsing, so clock points reflect arrival. An exact
		// match on HfSubject is checked first; LF accepts any topic that starts with LfSubject
		// after trailing '+' characters are trimmed, e.g. 'machine/lf/+' matches
		// 'machine/lf/axis1'.
		var receivedTime = PreciseDateTime.UtcNow;
		if (mqttClientSettings == null) {
			return Task.CompletedTask;
		}

		if (!string.IsNullOrEmpty(mqttClientSettings.HfSubject) &&
		    e.ApplicationMessage.Topic == mqttClientSettings.HfSubject) {
			HandleBfcHighFrequencyData(receivedTime, e);
		} else if (!string.IsNullOrEmpty(mqttClientSettings.LfSubject) &&
		           e.ApplicationMessage.Topic.StartsWith(mqttClientSettings.LfSubject.TrimEnd('+'))) {
			HandleBfcLowFrequencyData(receivedTime, e);
		}

		return Task.CompletedTask;
	}


	/// <summary>
	/// Returns false and logs on any parse or deserialize exception, so a bad message is dropped
	/// rather than thrown out of the receive handler.
	/// </summary>
	private static bool TryParseBfcHighFrequencyPayload(
		MqttApplicationMessage payload,
		out BfcHighFrequencyData hfData
	) {
		try {
			var stringPayload = payload.ConvertPayloadToString();
			hfData = JsonSerializer.Deserialize<BfcHighFrequencyData>(stringPayload);
			return true;
		} catch (Exception ex) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to deserialize HF data message: {0}", ex.Message);
			}

			hfData = new();
			return false;
		}
	}

	/// <summary>
	/// On the first message of a connection, records each signal under the HF clock, creates the
	/// clock and rebuilds the data sources. Every message that has a parseable StartTime then feeds
	/// the clock and the known signals.
	/// </summary>
	void HandleBfcHighFrequencyData(DateTime receivedTime, MqttApplicationMessageReceivedEventArgs e) {
		if (!TryParseBfcHighFrequencyPayload(e.ApplicationMessage, out var hfData)) {
			return;
		}

		if (!isFirstHfDataReceived) {
			var hfSignalNames = hfData.HfDataInfo.SignalNames.Select(sn => string.Format(BfcHfSignalNameFormat, sn));
			foreach (var signal in hfSignalNames) {
				if (receivedSignalNamesWithClockSourceId.TryAdd(signal, BfcHfClockSignalName) &&
				    Log.CheckLogLevel(LogLevel.Information)) {
					Log.Write(LogLevel.Information, "Discovered new BFC HF signal: {0}", signal);
				}
			}

			// A new clock has a null Index, which the 10-second check reads as the minimum
			// DateTime, so its first point is always written once Time parses.
			clockDataSources[BfcHfClockSignalName] = new() { Description = BfcHfClockSignalName };

			SetupSendStreaming();
			isFirstHfDataReceived = true;
		}

		if (DateTime.TryParse(hfData.HfDataInfo.StartTime, out var hfStartTime)) {
			if (clockDataSources.TryGetValue(BfcHfClockSignalName, out var clockSignal)) {
				//Add data on 10 sec intervals
				if (receivedTime - DateTime.FromBinary(clockSignal.Index ?? default) > TimeSpan.FromSeconds(10) &&
				    DateTime.TryParse(hfData.Time, out var machineTime)) {
					clockSignal.AddData((machineTime - hfStartTime).Ticks, receivedTime.ToBinary());
				}
			}

			// Column i of each data row belongs to SignalNames[i]. Rows that are too short or hold
			// null at i are skipped, and only signals that have a data source are fed.
			for (var i = 0; i < hfData.HfDataInfo.SignalNames.Length; i++) {
				var name = string.Format(BfcHfSignalNameFormat, hfData.HfDataInfo.SignalNames[i]);
				if (!signalDataSources.TryGetValue(name, out var dataSource)) {
					continue;
				}

				foreach (var bfcHfData in hfData.Data) {
					if (bfcHfData.Values.Length <= i || !bfcHfData.Values[i].HasValue) {
						continue;
					}

					var value = bfcHfData.Values[i]!.Value;
					// The index is the row's TimeOffset converted from seconds to ticks; e.g. 0.5
					// s gives 5,000,000.
					var messageRelativeTimestamp = TimeSpan.FromSeconds(bfcHfData.TimeOffset).Ticks;
					dataSource.AddData(value, messageRelativeTimestamp);
				}
			}
		} else if (Log.CheckLogLevel(LogLevel.Error)) {
			Log.Write(LogLevel.Error, "Failed to parse HF data timestamp: {0}", hfData.Time);
		}
	}

	static bool TryParseBfcLowFrequencyPayload(MqttApplicationMessage payload, out BfcLowFrequencyData lfData) {
		try {
			var stringPayload = payload.ConvertPayloadToString();
			lfData = JsonSerializer.Deserialize<BfcLowFrequencyData>(stringPayload);
			return true;
		} catch (Exception ex) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to deserialize LF data message: {0}", ex.Message);
			}

			lfData = new();
			return false;
		}
	}

	/// <summary>
	/// The last topic segment names the sub-topic and its clock. A sub-topic without a clock
	/// reference triggers discovery, and if its first Set.Time fails to parse, no reference is
	/// stored, so discovery and the rebuild repeat until one parses.
	/// </summary>
	void HandleBfcLowFrequencyData(DateTime receivedTime, MqttApplicationMessageReceivedEventArgs e) {
		if (!TryParseBfcLowFrequencyPayload(e.ApplicationMessage, out var lfData)) {
			return;
		}

		// Example: topic 'machine/lf/axis1' gives sub-topic 'axis1' and clock
		// 'BFC_LF_Clock_axis1'.
		var subTopic = e.ApplicationMessage.Topic.Split('/').Last();
		var clockSourceName = string.Format(BfcLfClockSignalNameFormat, subTopic);

		if (!clockReferences.ContainsKey(clockSourceName)) {
			// Only entries whose DataType is 'float' become signals, both here and when values are
			// added below.
			var lfSignalNames = lfData.Set.Data
				.Where(d => d.DataType == "float")
				.Select(d => string.Format(BfcLfSignalNameFormat, subTopic, d.Name));
			foreach (var signal in lfSignalNames) {
				if (receivedSignalNamesWithClockSourceId.TryAdd(signal, clockSourceName) &&
				    Log.CheckLogLevel(LogLevel.Information)) {
					Log.Write(LogLevel.Information, "Discovered new BFC LF signal: {0}", signal);
				}
			}

			clockDataSources[clockSourceName] = new() { Description = clockSourceName };

			if (DateTime.TryParse(lfData.Set.Time, out var initalTime)) {
				clockReferences[clockSourceName] = initalTime;
			}

			SetupSendStreaming();
		}

		if (DateTime.TryParse(lfData.Set.Time, out var time)) {
			if (clockReferences.TryGetValue(clockSourceName, out var clockReference)) {
				if (clockDataSources.TryGetValue(clockSourceName, out var clockSignal)) {
					//Add data on 10 sec intervals
					if (receivedTime - DateTime.FromBinary(clockSignal.Index ?? default) > TimeSpan.FromSeconds(10)) {
						clockSignal.AddData((time - clockReference).Ticks, receivedTime.ToBinary());
					}
				}

				foreach (LfData dataPoint in lfData.Set.Data.Where(d => d.DataType == "float")) {
					var name = string.Format(BfcLfSignalNameFormat, subTopic, dataPoint.Name);
					if (!signalDataSources.TryGetValue(name, out var dataSource)) {
						continue;
					}

					// The value must be a JSON number that reads as a double; strings and other
					// kinds are skipped.
					if (dataPoint.Value is not JsonElement jsonElement ||
					    !jsonElement.TryGetDouble(out double value)) {
						continue;
					}

					// Ticks since this sub-topic's reference time; e.g. 2 s after it gives
					// 20,000,000.
					var messageRelativeTimestamp = (time - clockReference).Ticks;
					dataSource.AddData(value, messageRelativeTimestamp);
				}
			}
		} else if (Log.CheckLogLevel(LogLevel.Error)) {
			Log.Write(LogLevel.Error, "Failed to parse LF data timestamp: {0}", lfData.Set.Time);
		}
	}

	/// <summary>
	/// Removes the topic and detaches the message handler once no topics remain, mirroring
	/// AddSubscriptionAsync.
	/// </summary>
	async Task RemoveSubscriptionAsync(string topic) {
		if (mqttClient == null || topic == null) {
			return;
		}

		await mqttClient.UnsubscribeAsync(topic);
		subscriptions.Remove(topic);

		if (subscriptions.Count == 0) {
			mqttClient.ApplicationMessageReceivedAsync -= ApplicationMessageReceivedAsync;
		}
	}

	async Task AddSubscriptionAsync(string topic, CancellationToken cancellationToken) {
		if (mqttClient == null) {
			return;
		}

		var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
			.WithTopicFilter(topic);

		var subscribeResult = await mqttClient.SubscribeAsync(subscribeOptions.Build(), cancellationToken);
		// Only a GrantedQoS0 result on the first item counts as success; other codes are only
		// logged.
		if (subscribeResult.Items.First().ResultCode == MqttClientSubscribeResultCode.GrantedQoS0) {
			if (Log.CheckLogLevel(LogLevel.Debug)) {
				Log.Write(LogLevel.Debug, "Subscribed to MQTT topic: {0}", topic);
			}

			// The handler is attached only when the list is empty, so later topics do not attach
			// it a second time.
			if (subscriptions.Count == 0) {
				mqttClient.ApplicationMessageReceivedAsync += ApplicationMessageReceivedAsync;
			}


			if (!subscriptions.Contains(topic)) {
				subscriptions.Add(topic);
			}
		} else if (Log.CheckLogLevel(LogLevel.Warning)) {
			Log.Write(LogLevel.Warning, "Failed to subscribe to MQTT topic: {0}", topic);
		}
	}

	/// <summary>
	/// With base topic 'plant' and the serial number option on, serial 'S1' gives 'plant/S1/data'
	/// and no known serial gives 'plant/unknown/data'; with the option off the topic is
	/// 'plant/data'. The Send methods append a suffix such as '/load'.
	/// </summary>
	string GetPublishTopic() {
		if (isSerialNumberIncludedInTopic) {
			if (currentToolService.CurrentTool?.Information?.SerialNumber != null)
				return baseTopic + "/" + currentToolService.CurrentTool.Information.SerialNumber + "/data";
			return baseTopic + "/unknown/data";
		}

		return baseTopic + "/data";
	}

	/// <summary>
	/// Runs on settings updates. It copies stream type and unit from configured streams onto data
	/// sources with the same Id, ignores ids that have no data source, then notifies listeners.
	/// </summary>
	void UpdateDataSources() {
		var signals = mqttClientSettings?.ReceiveDataStreamConfig?.ReceiveDataStreams;
		if (signals is not { Count: > 0 }) {
			return;
		}

		foreach (var signal in signals) {
			var receivedSignal = dataSources.FirstOrDefault(ds => ds.Id == signal.Key);
			if (receivedSignal == null) {
				continue;
			}

			receivedSignal.StreamDataType = signal.Value.DataStreamType;
			receivedSignal.Unit = signal.Value.Unit;
		}

		dataSourcesUpdated.OnNext(Unit.Default);
	}

	/// <summary>
	/// Creates one data source per configured stream, keyed by Name in signalDataSources and using
	/// the stream key as Id. It only adds, which is why SetupSendStreaming clears both collections
	/// before calling it. It returns false without adding anything when no streams are configured.
	/// </summary>
	bool TrySetupDatasourcesFromSettings() {
		if (Log.CheckLogLevel(LogLevel.Information)) {
			Log.Write(LogLevel.Information, "Try set up data sources from settings for {0}", Name);
		}

		var signals = mqttClientSettings?.ReceiveDataStreamConfig?.ReceiveDataStreams;
		if (signals is not { Count: > 0 })
			return false;

		foreach (var signal in signals) {
			var dataSource = new DataSource<double>();
			// Indexer assignment means a later stream with the same Name replaces the earlier one
			// here, while both stay in dataSources.
			signalDataSources[signal.Value.Name] = dataSource;

			var receivedSignal = new ReceiveDataStreamInfo(
				dataSource,
				signal.Value.Name,
				signal.Value.DataStreamType,
				signal.Value.Unit,
				id: signal.Key,
				signal.Value.ClockSourceId
			);
			dataSources.Add(receivedSignal);
		}

		if (Log.CheckLogLevel(LogLevel.Information)) {
			Log.Write(
				LogLevel.Information,
				"Set up data sources from settings for {0}, Count: {1}",
				Name,
				mqttClientSettings?.ReceiveDataStreamConfig?.ReceiveDataStreams.Count
			);
		}

		return true;
	}

	/// <summary>
	/// Syncs settings with the current data sources. It copies MachineChannels to the service
	/// config, rewrites and saves the stream config when the counts differ, then applies each
	/// source's EnabledFunctions flag.
	/// </summary>
	void SetEnabledAndSaveSettings() {
		var settings = settingsManager?.GetSettings<ExternalConnectivitySettings>();

		// Unsure if this is needed for this service, but there might be issues additional settings for Mqtt, so here it is.
		ServiceConfig? config = null;

		settings?.ServiceConfigs.TryGetValue(Id.ToString(), out config);

		if (config?.SpecificConfig is MqttClientSettings
			    { BaseAddress: not null and not "" } configuration) {
			if (mqttClientSettings == null) {
				mqttClientSettings = configuration;
			}

			// The default is a single channel keyed 1.
			mqttClientSettings.MachineChannels ??= new() { [1] = new() };
			// The service config receives a new collection built from the client settings' map.
			config.MachineChannels = new(mqttClientSettings.MachineChannels);

			// Only the counts are compared: a missing config counts as different, e.g. 2
			// configured and 5 current sources triggers a rewrite, while equal counts with
			// different streams do not.
			if (mqttClientSettings.ReceiveDataStreamConfig?.ReceiveDataStreams?.Count!=
			    dataSources.Count) {
				mqttClientSettings.ReceiveDataStreamConfig = new();
				// ToDictionary requires distinct Ids, so Ids must already be unique here.
				foreach (var kv in dataSources.ToDictionary(
					         ds => ds.Id,
					         ds => new ReceiveDataStreamSettings(ds.Id) {
						         Name = ds.Name,
						         DataStreamType = ds.StreamDataType,
						         Unit = ds.Unit,
						         ClockSourceId = ds.ClockSourceSubId
					         }
				         )) {
					mqttClientSettings.ReceiveDataStreamConfig.ReceiveDataStreams.TryAdd(kv.Key, kv.Value);
				}

				settingsManager?.SaveSettings(settings);
			}
		}

		foreach (var dataSource in dataSources) {
			if (dataSource.Id == null)
				continue;

			// Sources without an EnabledFunctions entry keep their current state.
			if (config?.EnabledFunctions?.TryGetValue(dataSource.Id, out var isEnabled) ?? false) {
				((ICanSetEnabled)dataSource)?.SetIsEnabled(isEnabled);
			}
		}
	}

	/// <summary>
	/// Rebuilds all receive data sources: it disposes the old ones, re-adds the configured streams,
	/// then adds a GenericUnknown source for each discovered signal. Ids are made unique, settings
	/// are synced, and listeners are notified so consumers can pick up the new sources in place of
	/// the disposed ones.
	/// </summary>
	void SetupSendStreaming() {
		if (Log.CheckLogLevel(LogLevel.Information)) {
			Log.Write(LogLevel.Information, "Setup send streaming in {0}", Name);
		}

		foreach (var dataSource in dataSources) {
			dataSource.Dispose();
		}
		dataSources.Clear();
		foreach (var dataSource in signalDataSources.Values) {
			dataSource.Dispose();
		}

		signalDataSources.Clear();

		TrySetupDatasourcesFromSettings();

		foreach (var (signalName, clockSourceId) in receivedSignalNamesWithClockSourceId) {
			var ds = new DataSource<double>();
			// TryAdd skips discovered names that a configured stream already uses, so the
			// configured type and unit are kept.
			if (!signalDataSources.TryAdd(signalName, ds)) {
				continue;
			}

			var receivedSignal = new ReceiveDataStreamInfo(
				ds,
				name: signalName,
				streamDataType: ReceiveDataStreamType.GenericUnknown,
				unit: string.Empty,
				id: signalName,
				clockSourceSubId: clockSourceId
			);
			dataSources.Add(receivedSignal);
		}

		((IReceiveDataStream)this)?.AssignUniqueIds();
		// Runs after unique ids are assigned, because the saved streams and enabled flags are
		// keyed by Id.
		SetEnabledAndSaveSettings();
		dataSourcesUpdated.OnNext(Unit.Default);
		if (Log.CheckLogLevel(LogLevel.Information)) {
			Log.Write(LogLevel.Information, "MqttClient dataSourcesUpdated after adding signals");
		}
	}

	/// <summary>
	/// Called through the Temperature send function. It is async void, so only connection and
	/// communication exceptions are caught and logged here, and nothing is published unless the
	/// status is Connected.
	/// </summary>
	async void SendTemperature(LongIndexedValue<double> temperature) {
		if (mqttClient == null || temperature == null || ConnectionStatus != ExternalServiceStatus.Connected)
			return;

		// Publish time is taken before the payload is built, so the timestamped formats carry it.
		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/temperature")
					.WithPayload(CreatePayload(temperature, publishDateTime))
					.Build(),
				CancellationToken.None
			);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(
					LogLevel.Warning,
					"Failed to send temperature to MQTT client: {0}",
					e.Message
				);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(
					LogLevel.Warning,
					"Failed to send temperature to MQTT client: {0}",
					e.Message
				);
			}
		}
	}

	/// <summary>
	/// Follows the same pattern as SendTemperature, with the '/load' suffix.
	/// </summary>
	async void SendLoad(LongIndexedValue<double> load) {
		if (mqttClient == null || load == null || ConnectionStatus != ExternalServiceStatus.Connected)
			return;

		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/load")
					.WithPayload(CreatePayload(load, publishDateTime))
					.Build(),
				CancellationToken.None
			);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send load to MQTT client: {0}", e.Message);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send load to MQTT client: {0}", e.Message);
			}
		}
	}

	/// <summary>
	/// Follows the same pattern as SendTemperature, with the '/deflection' suffix.
	/// </summary>
	async void SendDeflection(LongIndexedValue<double> deflection) {
		if (mqttClient == null || deflection == null || ConnectionStatus != ExternalServiceStatus.Connected)
			return;

		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/deflection")
					.WithPayload(CreatePayload(deflection, publishDateTime))
					.Build(),
				CancellationToken.None
			);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(
					LogLevel.Warning, "Failed to send deflection to MQTT client: {0}", e.Message
				);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(
					LogLevel.Warning, "Failed to send deflection to MQTT client: {0}", e.Message
				);
			}
		}
	}

	/// <summary>
	/// Follows the same pattern as SendTemperature, with the '/surfaceFinish' suffix.
	/// </summary>
	async void SendSurfaceFinish(LongIndexedValue<double> surfaceFinish) {
		if (mqttClient == null || surfaceFinish == null || ConnectionStatus != ExternalServiceStatus.Connected) {
			return;
		}

		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/surfaceFinish")
					.WithPayload(CreatePayload(surfaceFinish, publishDateTime))
					.Build(),
				CancellationToken.None);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send surface finish to MQTT client: {0}", e.Message);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send surface finish to MQTT client: {0}", e.Message);
			}
		}
	}

	/// <summary>
	/// Follows the same pattern as SendTemperature, with the '/vibration' suffix.
	/// </summary>
	async void SendVibration(LongIndexedValue<double> vibration) {
		if (mqttClient == null || vibration == null || ConnectionStatus != ExternalServiceStatus.Connected) {
			return;
		}

		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/vibration")
					.WithPayload(CreatePayload(vibration, publishDateTime))
					.Build(),
				CancellationToken.None);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send vibration to MQTT client: {0}", e.Message);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send vibration to MQTT client: {0}", e.Message);
			}
		}
	}

	/// <summary>
	/// Follows the same pattern as SendTemperature, with the '/toolLevelAngle' suffix.
	/// </summary>
	async void SendToolLevelAngle(LongIndexedValue<double> toolLevelAngle) {
		if (mqttClient == null || toolLevelAngle == null || ConnectionStatus != ExternalServiceStatus.Connected) {
			return;
		}

		var publishDateTime = PreciseDateTime.UtcNow;
		try {
			await mqttClient.PublishAsync(
				new MqttApplicationMessageBuilder()
					.WithTopic(GetPublishTopic() + "/toolLevelAngle")
					.WithPayload(CreatePayload(toolLevelAngle, publishDateTime))
					.Build(),
				CancellationToken.None);
		} catch (MqttClientNotConnectedException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(
					LogLevel.Warning, "Failed to send tool level angle to MQTT client: {0}", e.Message
				);
			}
		} catch (MqttCommunicationException e) {
			if (Log.CheckLogLevel(LogLevel.Warning)) {
				Log.Write(LogLevel.Warning, "Failed to send tool level angle to MQTT client: {0}", e.Message);
			}
		}
	}

	/// <summary>
	/// NumberOnly sends the value as invariant-culture text, e.g. 3.5 becomes '3.5' whatever the
	/// locale. The other formats wrap the value, its Index as a relative time and the publish time,
	/// serialized as JSON or protobuf.
	/// </summary>
	private byte[] CreatePayload(
		LongIndexedValue<double> value,
		DateTime publishDateTime
	) {
		if (streamingDataFormat == MqttStreamingDataFormat.NumberOnly) {
			return Encoding.UTF8
				.GetBytes(value.Value.ToString(CultureInfo.InvariantCulture));
		}

		// Index is read as ticks, so 10,000,000 becomes one second of SensorRelativeTime.
		var msg = new MqttStreamingDataValue() {
			Value = value.Value,
			SensorRelativeTime = TimeSpan.FromTicks(value.Index),
			PcTimePublished = publishDateTime
		};

		using var buffer = new MemoryStream();
		// A format other than the two listed leaves the buffer empty, so an empty payload is
		// returned.
		switch (streamingDataFormat) {
			case MqttStreamingDataFormat.JsonWithTimestamp:
				JsonSerializer.Serialize(buffer, msg);
				break;
			case MqttStreamingDataFormat.ProtobufWithTimestamp:
				Serializer.Serialize(buffer, msg);
				break;
		}

		return buffer.ToArray();
	}
}
