/*
 * Collects live samples from a connected tool's streams into per-data-type buffers that share one
 * stopwatch time base, and can add a reference mean, standard deviation and z-score to each
 * sample. InitializeAsync picks the streams for the tool type, creates a two-hour buffer for each
 * and subscribes on the task pool. Each sample goes through OnDataReceived, which builds its
 * payload under _lock, stores it and raises DataReceived. Tracking marks a start time; the overlay
 * is looked up at the time since that mark, and tracking stops itself once that time passes the
 * end of the reference. Disconnects tear the streams down and reconnects rebuild them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>
/// Single shared stream of all available data types for Live Reference view.
/// Resides as a singleton service so Index and Tool pages share one subscription and buffers.
/// Configures streams based on tool type (Silent Tools vs Jalvono).
/// </summary>
internal sealed class LiveReferenceDataService : ILiveReferenceDataService, IDisposable
{
    /// <summary>
    /// Passed as a TimeSpan to every buffer created in SetupConfigurationsAndSubscribe.
    /// </summary>
    private const int retentionTimeHours = 2;

    /// <summary>
    /// Single clock for all timestamps: sample times, the tracking start and InCut edges are
    /// seconds since it was started in InitializeAsync.
    /// </summary>
    private readonly Stopwatch _globalTimer = new();
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Holds entries only for streams subscribed in the current initialization. A sample whose id
    /// has no entry is still raised through DataReceived, but it is not stored and gets no overlay.
    /// </summary>
    private readonly Dictionary<string, CircularBufferTime<HistorySamplePayload>> _buffers = new();
    /// <summary>
    /// Filled by SetReferenceData. It is kept across a reconnect of the same tool and cleared when
    /// InitializeAsync switches to a different tool.
    /// </summary>
    private readonly Dictionary<string, ReferenceSeries> _referenceSeries = new();
    /// <summary>
    /// Guards the buffers, reference series, tracking fields and last InCut value, because stream
    /// callbacks run on task pool threads alongside UI calls.
    /// </summary>
    private readonly object _lock = new();

    // Tracking state (buffers retain full recording; tracking marks analysis window)
    private double _trackingStartTime;
    private bool _isTracking;

    // Tool reference for reconnect handling
    private IToolRepresentation? _currentTool;

    // List of configured data streams (built during Initialize)
    private List<LiveReferenceDataConfig>? _dataConfigurations;

    // Initialization state
    private bool _isInitialized;
    private bool _isDisposed;

    // Previous InCut value for transition-only checking (a rising edge starts tracking in auto-track)
    private bool _lastInCutState;

    // Reference data result (set via SetReferenceData)
    private IEnumerable<ReferenceDataResult>? _referenceData;

    /// <summary>
    /// Raised once per sample from the task pool thread that handled it, after the lock is
    /// released.
    /// </summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived;
    public event EventHandler<InCutAutoStartTrackingEventArgs>? InCutAutoStartTracking;

    /// <summary>
    /// Raised when tracking runs past the end of a reference series.
    /// </summary>
    public event EventHandler? TrackingAutoStopped;

    public bool HasReferenceData
    {
        get
        {
            lock (_lock)
            {
                return _referenceSeries.Count > 0;
            }
        }
    }

    /// <summary>
    /// ResetStreamingState resets the stopwatch on disconnect, so this stays false until a
    /// reconnect reinitializes the service.
    /// </summary>
    public bool IsStreaming => _isInitialized && !_isDisposed && _globalTimer.IsRunning;

    /// <summary>
    /// Read only on an InCut rising edge. Each edge is recorded even while this is false, so
    /// switching it on in the middle of a cut waits for the next edge.
    /// </summary>
    public bool AutoTrackOnInCut { get; set; }

    public bool IsTracking
    {
        get
        {
            lock (_lock)
            {
                return _isTracking;
            }
        }
    }

    public double TrackingStartTime
    {
        get
        {
            lock (_lock)
            {
                return _trackingStartTime;
            }
        }
    }

    public IToolRepresentation? CurrentTool => _currentTool;

    /// <summary>
    /// Completes synchronously. For an unsupported tool type the service is left uninitialized with
    /// the stopwatch stopped, so IsStreaming is false and sample, InCut and StartTracking calls
    /// return early.
    /// </summary>
    public Task InitializeAsync(IToolRepresentation tool)
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(LiveReferenceDataService));
        }

        // Repeated calls with the same tool while streaming are a no-op, so several pages can call
        // this.
        if (_isInitialized && ReferenceEquals(_currentTool, tool) && IsStreaming)
        {
            return Task.CompletedTask;
        }

        if (_currentTool is not null && !ReferenceEquals(_currentTool, tool))
        {
            _currentTool.StateChanged -= CurrentTool_StateChanged;
        }

        if (_isInitialized)
        {
            // Reference series survive reinitializing the same tool but are dropped when the tool
            // changes. Buffers always go, because the stopwatch restarts at zero.
            ResetStreamingState(clearReferenceSeries: !ReferenceEquals(_currentTool, tool));
        }

        _currentTool = tool;
        // Removing before adding keeps exactly one handler even when the same tool is passed
        // again, as on the reconnect path.
        _currentTool.StateChanged -= CurrentTool_StateChanged;
        _currentTool.StateChanged += CurrentTool_StateChanged;

        IStreamingData? streamingData = tool switch
        {
            SilentToolsRepresentation st => st.StreamingData,
            JalvonoRepresentation wt => wt.StreamingData,
            _ => null
        };

        if (streamingData is null)
        {
            _isInitialized = false;
            return Task.CompletedTask;
        }

        // Started before subscribing, because OnDataReceived drops any sample that arrives while
        // the stopwatch is stopped.
        _globalTimer.Start();
        SetupConfigurationsAndSubscribe(tool, streamingData);

        _isInitialized = true;

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "[LiveReferenceDataService] Initialized and streaming started");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the two transitions into and out of Ready act; every other state change is ignored.
    /// </summary>
    private void CurrentTool_StateChanged(object? sender, Common.ValueChangedEventArgs<ToolRepresentationState> e)
    {
        if (_isDisposed)
        {
            return;
        }

        // Disconnect: tear down streams and reset state
        var newState = e.NewValue;
        if (e.OldValue == ToolRepresentationState.Ready && newState != ToolRepresentationState.Ready)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"[LiveReferenceDataService] Tool disconnected; resetting streaming state");
            }

            // Reference series are kept so that the same tool can resume comparing after a
            // reconnect. Tracking is cleared because its start time referred to the old stopwatch
            // run.
            ResetStreamingState(clearReferenceSeries: false);
            _isInitialized = false;
            return;
        }

        // Reconnect: if we had a tool reference and we are now connected, rebuild streams
        if (e.OldValue != ToolRepresentationState.Ready && newState == ToolRepresentationState.Ready)
        {
            if (_currentTool is null)
            {
                return;
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "[LiveReferenceDataService] Tool reconnected; reinitializing streaming");
            }

            // InitializeAsync finishes synchronously, so the task can be discarded. Because
            // _isInitialized is now false, it skips the reset and only re-hooks and resubscribes.
            _ = InitializeAsync(_currentTool);
        }
    }

    /// <summary>
    /// CompositeDisposable.Clear disposes the current subscriptions but leaves the container usable
    /// for the next setup, unlike Dispose. The buffers are cleared because their timestamps belong
    /// to the stopwatch run that Reset has just zeroed.
    /// </summary>
    private void ResetStreamingState(bool clearReferenceSeries)
    {
        // Clear stream subscriptions but keep the service alive
        _subscriptions.Clear();

        // Stop and reset timer; will be restarted on next initialization
        _globalTimer.Reset();

        lock (_lock)
        {
            _buffers.Clear();
            _isTracking = false;
            _trackingStartTime = 0;
            _lastInCutState = false;

            if (clearReferenceSeries)
            {
                _referenceSeries.Clear();
            }
        }
    }

    private void SetupConfigurationsAndSubscribe(IToolRepresentation tool, IStreamingData streamingData)
    {
        // Pairs each data type id with its stream. A null stream is skipped further down, so its
        // id gets no buffer and no configuration.
        List<(string dataTypeId, IObservable<(long time, double value)>? stream)> streamConfigs = new();

        if (tool is SilentToolsRepresentation)
        {
            streamConfigs.Add(("ef45eeef-d42c-47a2-abf9-111f337904c2", streamingData.LoadHistory));
            streamConfigs.Add(("0a579244-3b90-41db-a99d-f8e049c76f19", streamingData.SurfaceFinishHistory));
            streamConfigs.Add(("1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", streamingData.VibrationHistory));
            // The deflection stream carries bare values, so each value is paired with the
            // wall-clock milliseconds. OnDataReceived ignores that time and stamps the sample with
            // the stopwatch.
            streamConfigs.Add(("1b96900f-70d3-4e32-b843-44029f8133a9", streamingData.Deflection?.Select<double, (long time, double value)>(value =>
                ((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, value))));
        }
        else if (tool is JalvonoRepresentation wr)
        {
            // Jalvono stream things goes here
            // Load and Vibration are the same
            streamConfigs.Add(("ef45eeef-d42c-47a2-abf9-111f337904c2", streamingData.LoadHistory));
            streamConfigs.Add(("0a579244-3b90-41db-a99d-f8e049c76f20", streamingData is JalvonoStreamingData ws ? ws.SurfaceFinishAccHistory : null));
            streamConfigs.Add(("1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", streamingData.VibrationHistory));

            // An uncalibrated tool gets no deflection buffer or configuration at all.
            if (wr.IsDeflectionCalibrated)
            {
                streamConfigs.Add(("1b96900f-70d3-4e32-b843-44029f8133a9", streamingData.Deflection?.Select<double, (long time, double value)>(value =>
                   ((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, value))));
            }
        }

        // Replaced on every initialization, so GetDataConfigurations only lists the streams that
        // are subscribed now.
        _dataConfigurations = [];
        foreach (var (dataTypeId, stream) in streamConfigs)
        {
            if (stream is null)
            {
                continue;
            }

            var config = new LiveReferenceDataConfig
            {
                DataTypeId = dataTypeId,
                DataStream = stream
            };
            _dataConfigurations.Add(config);

            lock (_lock)
            {
                // Overwrites any buffer left under the same id.
                _buffers[dataTypeId] = new CircularBufferTime<HistorySamplePayload>(TimeSpan.FromHours(retentionTimeHours));
            }

            // ObserveOn moves handling off the producer thread. An error is only logged; under Rx
            // the stream ends there and is not resubscribed until the next initialization.
            var subscription = stream.ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(
                    dataPoint => OnDataReceived(dataTypeId, dataPoint),
                    ex =>
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, $"[LiveReferenceDataService] Stream error for {dataTypeId}: {ex.Message}");
                        }
                    });

            _subscriptions.Add(subscription);
        }

        // Subscribe to InCut for auto-tracking
        SubscribeToInCutForAutoTracking(streamingData);
    }

    private void SubscribeToInCutForAutoTracking(IStreamingData streamingData)
    {
        lock (_lock)
        {
            // Reset so that a cut already in progress at subscription counts as a rising edge: a
            // first value of true starts tracking.
            _lastInCutState = false;
        }

        var inCutSubscription = streamingData.InCut
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(
                inCutValue => OnInCutChanged(inCutValue),
                ex =>
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, $"[LiveReferenceDataService] InCut stream error: {ex.Message}");
                    }
                });

        _subscriptions.Add(inCutSubscription);

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "[LiveReferenceDataService] Subscribed to InCut for auto-tracking");
        }
    }

    /// <summary>
    /// Example sequence false, true, true, false, true: rising edges occur at the second and fifth
    /// values, and each one starts tracking if AutoTrackOnInCut is set.
    /// </summary>
    private void OnInCutChanged(bool inCutValue)
    {
        if (_isDisposed || !_globalTimer.IsRunning) return;

        bool shouldStart;
        lock (_lock)
        {
            var wasInCut = _lastInCutState;
            _lastInCutState = inCutValue;
            shouldStart = !wasInCut && inCutValue;
        }

        if (!shouldStart || !AutoTrackOnInCut)
        {
            return;
        }

        // Captured before StartTracking, so the event timestamp is this edge's time. If tracking
        // was already running, StartTracking keeps its earlier mark and the two differ.
        var elapsedSeconds = _globalTimer.Elapsed.TotalSeconds;
        StartTracking();

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, $"[LiveReferenceDataService] InCut rising edge at {elapsedSeconds:F2}s");
        }

        InCutAutoStartTracking?.Invoke(this, new InCutAutoStartTrackingEventArgs
        {
            TimestampSeconds = elapsedSeconds
        });
    }

    /// <summary>
    /// Returns the list of data configurations built during Initialize().
    /// </summary>
    public List<LiveReferenceDataConfig> GetDataConfigurations()
    {
        lock (_lock)
        {
            // Returns an empty list when no initialization has built configurations.
            return _dataConfigurations ?? [];
        }
    }

    /// <summary>
    /// Returns the reference data result that was set via SetReferenceData().
    /// </summary>
    public IEnumerable<ReferenceDataResult> GetReferenceData()
    {
        lock (_lock)
        {
            // Returns the same enumerable that was passed to SetReferenceData, or an empty one.
            return _referenceData ?? [];
        }
    }

    /// <summary>
    /// Starts tracking from the current elapsed time. Incoming samples are compared
    /// against the reference from mark time onward.
    /// </summary>
    /// <returns>The mark time in seconds from timer start, or 0 when not streaming.</returns>
    public double StartTracking()
    {
        // Returns 0 when the service is not streaming, and then tracking is not started.
        if (_isDisposed || !_globalTimer.IsRunning)
        {
            return 0;
        }

        // Already tracking returns the existing mark: if tracking started at 12.5 s, a call at 40
        // s still returns 12.5.
        if (_isTracking)
        {
            return _trackingStartTime;
        }

        lock (_lock)
        {
            // Incoming samples are compared to the reference at their time minus this value.
            _trackingStartTime = _globalTimer.Elapsed.TotalSeconds;
            _isTracking = true;
        }

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, $"[LiveReferenceDataService] Tracking started at {_trackingStartTime:F2} s");
        }

        return _trackingStartTime;
    }

    /// <summary>
    /// Clears tracking state, stopping data collection for tracking.
    /// </summary>
    public void ClearTracking()
    {
        // Buffers and reference series stay; later samples simply carry no overlay until tracking
        // restarts.
        lock (_lock)
        {
            _trackingStartTime = 0;
            _isTracking = false;
        }

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "[LiveReferenceDataService] Tracking cleared");
        }
    }

    private void OnDataReceived(string dataTypeId, (long time, double value) dataPoint)
    {
        // The stream's own timestamp is ignored. Every sample is stamped with the stopwatch
        // seconds when it is handled, so all data types share one time base.
        if (_isDisposed || !_globalTimer.IsRunning)
        {
            return;
        }

        var elapsedSeconds = _globalTimer.Elapsed.TotalSeconds;

        // Build the custom payload with mean, std, and z-score if reference data exists
        var historyPayload = new HistorySamplePayload(dataPoint.value, null, null, null);

        lock (_lock)
        {
            if (_buffers.TryGetValue(dataTypeId, out var buffer))
            {
                // Built inside the lock so the tracking state and reference series it reads are
                // consistent with the sample it stores.
                historyPayload = BuildHistoryPayload(dataTypeId, elapsedSeconds, dataPoint.value);
                buffer.Add(elapsedSeconds, historyPayload);
            }
        }

        DataReceived?.Invoke(this, new DataReceivedEventArgs
        {
            DataTypeId = dataTypeId,
            TimestampSeconds = elapsedSeconds,
            Value = dataPoint.value,
            RefMean = historyPayload.RefMean,
            RefStd = historyPayload.RefStd,
            ZScore = historyPayload.ZScore
        });
    }

    /// <summary>
    /// Sets the reference data from Z-score calculation results.
    /// Tracking is not started automatically; the UI sets tracking when the analysis run begins.
    /// </summary>
    public void SetReferenceData(IEnumerable<ReferenceDataResult> results)
    {
        lock (_lock)
        {
            // Replaces every series. Results that share a DataTypeId overwrite one another, so the
            // last one wins.
            _referenceSeries.Clear();
            _referenceData = results;

            foreach (var result in results)
            {
                _referenceSeries[result.DataTypeId] = new ReferenceSeries
                {
                    Timestamps = result.Timestamps,
                    MeanValues = result.MeanValues,
                    StdValues = result.StdValues
                };
            }
        }
    }

    /// <summary>
    /// Clears reference data and tracking start time (reference removed). Does not stop the timer.
    /// </summary>
    public void ClearReferenceData()
    {
        // Also ends tracking, without raising TrackingAutoStopped. The stopwatch and buffers are
        // left untouched.
        lock (_lock)
        {
            _referenceSeries.Clear();
            _referenceData = null;
            _isTracking = false;
            _trackingStartTime = 0;
        }
    }

    /// <summary>
    /// Returns a plain payload with null reference fields when no overlay applies.
    /// </summary>
    private HistorySamplePayload BuildHistoryPayload(string dataTypeId, double elapsedSeconds, double value)
    {
        var reference = TryGetReferenceOverlay(dataTypeId, elapsedSeconds, value);
        if (reference is null)
        {
            return new HistorySamplePayload(value, null, null, null);
        }

        var (refMean, refStd, zScore) = reference.Value;
        return new HistorySamplePayload(value, refMean, refStd, zScore);
    }

    /// <summary>
    /// Example: tracking starts at 10 s and a sample arrives at 25 s, so it is compared at 15 s. If
    /// the series' MaxTime is 12 s, tracking stops and null is returned.
    /// </summary>
    private (double refMean, double refStd, double? zScore)? TryGetReferenceOverlay(string dataTypeId, double elapsedSeconds, double value)
    {
        if (!_isTracking)
        {
            return null;
        }

        ReferenceSeries? series;
        double trackingStart;
        lock (_lock)
        {
            trackingStart = _trackingStartTime;
            _referenceSeries.TryGetValue(dataTypeId, out series);
        }

        if (series is null)
        {
            return null;
        }

        var relativeTime = elapsedSeconds - trackingStart;
        if (relativeTime > series.MaxTime)
        {
            StopTrackingDueToExhaustedReference();
            return null;
        }

        var interpolated = series.Interpolate(relativeTime);
        if (interpolated is null)
        {
            return null;
        }

        double? zScore = null;
        // With std 0 the mean and std are still returned but the z-score stays null. Otherwise,
        // for value 5, mean 3 and std 0.5, the z-score is 4.
        if (interpolated.Value.std > 0)
        {
            zScore = (value - interpolated.Value.mean) / interpolated.Value.std;
        }

        return (interpolated.Value.mean, interpolated.Value.std, zScore);
    }

    private void StopTrackingDueToExhaustedReference()
    {
        bool fire;
        // Checked and cleared together under the lock, so when samples from several streams run
        // out at once the event fires only once.
        lock (_lock)
        {
            fire = _isTracking;
            if (_isTracking)
            {
                _isTracking = false;
                _trackingStartTime = 0;
            }
        }

        if (!fire)
        {
            return;
        }

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "[LiveReferenceDataService] Tracking auto-stopped - reference data exhausted");
        }

        TrackingAutoStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gets buffered data for the specified data type for the last N seconds.
    /// </summary>
    public HistoryBatch GetDataForLastSeconds(string dataTypeId, double durationSeconds)
    {
        lock (_lock)
        {
            if (!_buffers.TryGetValue(dataTypeId, out var buffer))
            {
                return new HistoryBatch
                {
                    Timestamps = [],
                    Values = [],
                    RefMeans = [],
                    RefStds = [],
                    ZScores = [],
                };
            }

            var (timestamps, payloads) = buffer.GetLastSeconds(durationSeconds);

            var refMeans = new double?[payloads.Length];
            var refStds = new double?[payloads.Length];
            var zscores = new double?[payloads.Length];
            var values = new double[payloads.Length];

            for (var i = 0; i < payloads.Length; i++)
            {
                values[i] = payloads[i].Value;
                refMeans[i] = payloads[i].RefMean;
                refStds[i] = payloads[i].RefStd;
                zscores[i] = payloads[i].ZScore;
            }

            return new HistoryBatch
            {
                Timestamps = timestamps,
                Values = values,
                RefMeans = refMeans,
                RefStds = refStds,
                ZScores = zscores,
            };
        }
    }

    /// <summary>
    /// A second call does nothing. Setting _isDisposed makes IsStreaming false and makes later
    /// callbacks return early. Buffers are not cleared, so GetDataForLastSeconds still returns
    /// retained data.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _globalTimer.Stop();

        // Rx's CompositeDisposable.Dispose disposes the current subscriptions and any added later,
        // so this container cannot be reused.
        _subscriptions.Dispose();

        lock (_lock)
        {
            _trackingStartTime = 0;
            _isTracking = false;
            _referenceSeries.Clear();
        }

        if (_currentTool is not null)
        {
            _currentTool.StateChanged -= CurrentTool_StateChanged;
        }

        if (Log.CheckLogLevel(LogLevel.Information))
        {
            Log.Write(LogLevel.Information, "[LiveReferenceDataService] Disposed");
        }
    }
}
