/*
 * Watches the tool from ICurrentToolService and, while that tool is in the Ready state, samples
 * its streaming sensor values into one resampled point every 100 ms. Each point goes into a
 * history list and is raised through ResampledDataUpdated. Tool changes and state changes drive
 * SubscribeData and UnsubscribeData, and the isSubscribedToTool flag turns repeated calls into
 * no-ops. Unsubscribing disposes every Rx subscription, clears the history, raises
 * WorkersDisposeRequested and swaps in a new cancellation source. The constructor starts watching
 * at once, so Dispose is what detaches the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

internal class ServerLiveDataController : IDisposable
{
    /// <summary>
    /// Makes InitiateToolWatcher run only once, so calling it again never attaches OnToolChanged
    /// twice.
    /// </summary>
    private bool isInitiated;
    /// <summary>
    /// True from a SubscribeData call that passes its checks until the next UnsubscribeData.
    /// </summary>
    private bool isSubscribedToTool;
    private readonly ICurrentToolService _currentToolService;
    /// <summary>
    /// The tool whose StateChanged handler is attached; Dispose detaches the handler from this
    /// reference.
    /// </summary>
    private IToolRepresentation tool;
    /// <summary>
    /// Gives each resampled point its time stamp, so timestamps count from the start of the current
    /// subscription.
    /// </summary>
    private Stopwatch stopwatch;

    // Resampling config: output rate in ms (10 Hz)
    private const int ResamplingInterval = 100;

    // Publicly exposed full resampling history.
    public IReadOnlyList<ResampledDataPoint> ResampledDataHistory => [.. _resampledDataHistory];
    // History of resampled data (72.000 points)
    private readonly FixedSizeList<ResampledDataPoint> _resampledDataHistory = new(72000);
    /// <summary>
    /// Holds the timer subscription, the sensor subscriptions and the Connect handle, so that
    /// UnsubscribeData can dispose all of them together.
    /// </summary>
    private readonly List<IDisposable> resamplingSubscriptions = new();

    // Event to notify subscribers of new resampled data points.
    public event EventHandler<ResampledDataPoint> ResampledDataUpdated;

    // Event to request that workers be disposed.
    public event EventHandler WorkersDisposeRequested;

    public ServerLiveDataController(ICurrentToolService currentToolService)
    {
        this._currentToolService = currentToolService;
        // The field initializer has already created ComponentCancellationSource, so the token is
        // valid here; UnsubscribeData later replaces both the source and the token.
        CancelSubscriptionToken = this.ComponentCancellationSource.Token;

        // If the tool is already Ready, resampling starts during construction, before any handler
        // can be attached to ResampledDataUpdated; those points still reach the history.
        this.InitiateToolWatcher();
    }

    public void InitiateToolWatcher()
    {
        if (isInitiated)
        {
            return;
        }
        _currentToolService.CurrentToolChanged += this.OnToolChanged;
        this.tool = _currentToolService.CurrentTool;
        isInitiated = true;

        if (tool != null)
        {
            tool.StateChanged += CurrentTool_StateChanged;
        }

        // A tool that is not yet Ready is left to CurrentTool_StateChanged, which subscribes when
        // the tool reaches Ready.
        if (tool?.State == ToolRepresentationState.Ready)
        {
            this.SubscribeData();
        }

    }

    private void OnToolChanged(object sender, Common.ValueChangedEventArgs<IToolRepresentation> e)
    {
        // Ensure listener is removed from the old tool.
        if (e.OldValue != null)
        {
            e.OldValue.StateChanged -= CurrentTool_StateChanged;
        }

        // Stops the old tool's streams and clears the history before the new tool is taken.
        UnsubscribeData();
        this.tool = _currentToolService.CurrentTool;

        if (_currentToolService.CurrentTool != null)
        {
            this._currentToolService.CurrentTool.StateChanged += CurrentTool_StateChanged;
            if (_currentToolService.CurrentTool.State == ToolRepresentationState.Ready)
            {
                this.SubscribeData();
            }
        }
    }

    private void CurrentTool_StateChanged(object sender, Common.ValueChangedEventArgs<ToolRepresentationState> e)
    {
        // A repeated Ready notification is harmless because SubscribeData returns early when
        // already subscribed.
        if (e.NewValue == ToolRepresentationState.Ready)
        {
            this.SubscribeData();
        }
        else if (e.OldValue == ToolRepresentationState.Ready && e.NewValue != ToolRepresentationState.Ready)
        {
            this.UnsubscribeData();
        }
    }

    #region Resampling Logic (moved from LiveDataJSHandler)
    /// <summary>
    /// Starts a timer-based resampling that *merges* each incoming sensor update
    /// into a dictionary, then emits one DataPoint per interval.
    /// This will keep updating .Value in a Live data-driven context, but
    /// won't add new rows until the timer tick.
    /// </summary>
    private void StartResampling(IToolRepresentation toolRep)
    {
        // Restart the stopwatch
        if (this.stopwatch == null || !this.stopwatch.IsRunning)
        {
            // SubscribeData has already started a fresh stopwatch, so this branch only runs when
            // StartResampling is reached with a missing or stopped one.
            this.stopwatch = new Stopwatch();
            this.stopwatch.Start();
        }

        // For merging the latest value of each sensor
        var latestValues = new Dictionary<string, double>();

        // Initialize dictionary keys
        switch (toolRep)
        {
            case SilentToolsRepresentation silentToolsRepresentation:
                // Keys are seeded with 0 so every point has all channels from the first tick, and
                // the sensor callbacks only overwrite existing keys.
                latestValues.Add("Load", 0);
                latestValues.Add("Finish", 0);
                latestValues.Add("Chatter", 0);
                latestValues.Add("Deflection", 0);
                break;
            case JalvonoRepresentation jalvonoRepresentation:
                latestValues.Add("Force", 0);
                latestValues.Add("Intensity", 0);
                latestValues.Add("Chatter", 0);
                // Deflection exists only for a calibrated tool, which matches the conditional
                // subscription further down.
                if (jalvonoRepresentation.IsDeflectionCalibrated) latestValues.Add("Deflection", 0);
                break;
        }
        
        // Temperature is added for every tool type, including one that matches neither case.
        latestValues.Add("Temperature", 0);

        // Each tick reads the stopwatch instead of counting ticks, so the fifth tick is stamped
        // about 500 ms. Publish makes the sequence hot, and it emits nothing until Connect is
        // called at the end of this method.
        var timerObservable = Observable.Interval(TimeSpan.FromMilliseconds(ResamplingInterval))
            .Select(_ => TimeSpan.FromMilliseconds(this.stopwatch.ElapsedMilliseconds))
            .Publish();

        // The dictionary is copied for each point, so later sensor writes do not change points
        // already stored or raised.
        var subscription = timerObservable
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(elapsed =>
            {
                // Create a DataPoint from what's in latestValues
                var dataPoint = new ResampledDataPoint(elapsed, new Dictionary<string, double>(latestValues));

                // Add to local history
                _resampledDataHistory.Add(dataPoint);

                // Raise event so the UI can update
                this.ResampledDataUpdated?.Invoke(this, dataPoint);
            });
        resamplingSubscriptions.Add(subscription);

        if (toolRep is SilentToolsRepresentation silentToolsRep)
        {
            // StartWith seeds the stream with its current Output, so the channel gets a value at
            // once instead of waiting for the next sample. If StreamingData or the stream is null,
            // the chain yields null and the channel stays at 0.
            var forceSub = silentToolsRep.StreamingData?.ForceY?
                .Let(it => Observable.StartWith(it, silentToolsRep.StreamingData.ForceY.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(force =>
                {
                    // Load stores the magnitude of ForceY, so -12.5 and 12.5 both give 12.5.
                    latestValues["Load"] = Math.Abs(force);
                });

            var tempSub = silentToolsRep.StreamingData?.Temperature?
                .Let(it => Observable.StartWith(it, silentToolsRep.StreamingData.Temperature.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Temperature"] = value;
                });

            var vibSub = silentToolsRep.StreamingData?.Vibration?
                .Let(it => Observable.StartWith(it, silentToolsRep.StreamingData.Vibration.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Chatter"] = value;
                });

            var finishSub = silentToolsRep.StreamingData?.SurfaceFinish?
                .Let(it => Observable.StartWith(it, silentToolsRep.StreamingData.SurfaceFinish.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Finish"] = value;
                });

            var deflectionSub = silentToolsRep.StreamingData?.Deflection?
                .Let(it => Observable.StartWith(it, silentToolsRep.StreamingData.Deflection.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Deflection"] = value;
                });

            // Only non-null subscriptions are kept, because a missing stream produced null above.
            if (forceSub != null) resamplingSubscriptions.Add(forceSub);
            if (tempSub != null) resamplingSubscriptions.Add(tempSub);
            if (vibSub != null) resamplingSubscriptions.Add(vibSub);
            if (finishSub != null) resamplingSubscriptions.Add(finishSub);
            if (deflectionSub != null) resamplingSubscriptions.Add(deflectionSub);
        }
        else if (toolRep is JalvonoRepresentation jalvonoRep)
        {
            var forceSub = jalvonoRep.StreamingData?.ForceY?
                .Let(it => Observable.StartWith(it, jalvonoRep.StreamingData.ForceY.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(force =>
                {
                    latestValues["Force"] = Math.Abs(force);
                });

            var tempSub = jalvonoRep.StreamingData?.Temperature?
                .Let(it => Observable.StartWith(it, jalvonoRep.StreamingData.Temperature.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Temperature"] = value;
                });

            var vibSub = jalvonoRep.StreamingData?.Vibration?
                .Let(it => Observable.StartWith(it, jalvonoRep.StreamingData.Vibration.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Chatter"] = value;
                });

            // Intensity is filled only when StreamingData is a JalvonoStreamingData; otherwise the
            // cast gives null and the channel stays at 0.
            var finishSub = (jalvonoRep.StreamingData as JalvonoStreamingData)?.SurfaceFinishAcc?
                .Let(it => Observable.StartWith(it, (jalvonoRep.StreamingData as JalvonoStreamingData).SurfaceFinishAcc.Output))?
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(value =>
                {
                    latestValues["Intensity"] = value;
                });
            if (jalvonoRep.IsDeflectionCalibrated)
            {
                var deflectionSub = jalvonoRep.StreamingData?.Deflection?
                    .Let(it => Observable.StartWith(it, jalvonoRep.StreamingData.Deflection.Output))?
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(value =>
                    {
                        latestValues["Deflection"] = value;
                    });
                if (deflectionSub != null) resamplingSubscriptions.Add(deflectionSub);
            }

            if (forceSub != null) resamplingSubscriptions.Add(forceSub);
            if (tempSub != null) resamplingSubscriptions.Add(tempSub);
            if (vibSub != null) resamplingSubscriptions.Add(vibSub);
            if (finishSub != null) resamplingSubscriptions.Add(finishSub);
        }
        else
        {
            // An unknown tool type returns before Connect, so the timer never ticks. Its
            // subscription stays in the list until UnsubscribeData runs.
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, $"ToolRepresentation is not  SilentTools- or JalvonoRepresentation");
            }

            return;
        }

        // Connecting after the sensor subscriptions means the first tick already sees the seeded
        // values. Keeping the connection in the list lets UnsubscribeData stop the timer.
        var timerConnection = timerObservable.Connect();
        resamplingSubscriptions.Add(timerConnection);
    }
    #endregion
    
    #region Dispose Pattern

    protected CancellationToken CancelSubscriptionToken { get; private set; }

    private CancellationTokenSource ComponentCancellationSource = new CancellationTokenSource();

    private bool disposedValue;

    void UnsubscribeData()
    {
        if (!isSubscribedToTool)
        {
            return;
        }

        // Dispose all resampling subscriptions.
        foreach (var sub in resamplingSubscriptions)
        {
            sub?.Dispose();
        }

        resamplingSubscriptions.Clear();

        // The history is cleared so that a later subscription, possibly to another tool, starts
        // from an empty history.
        this._resampledDataHistory.Clear();

        // Raise the event so that UI workers can clean up.
        try
        {
            // Exceptions from handlers are logged and not rethrown, so the cancellation reset and
            // the flag reset below still run.
            WorkersDisposeRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, $"Failed to request worker disposal: {ex.Message}");
            }
        }

        // The old token is cancelled before a new source replaces it, so a token read after this
        // point is not yet cancelled.
        this.ComponentCancellationSource.Cancel();
        this.ComponentCancellationSource.Dispose();
        this.ComponentCancellationSource = new CancellationTokenSource();
        this.CancelSubscriptionToken = this.ComponentCancellationSource.Token;
        isSubscribedToTool = false;

        this.stopwatch?.Stop();
    }
    
    void SubscribeData()
    {
        if (isSubscribedToTool)
        {
            return;
        }

        if (this.tool == null)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning, $"{nameof(ServerLiveDataController)} Subscribe: No tool connected");

            return;
        }

        if (this.tool.State != ToolRepresentationState.Ready)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning,
                    $"{nameof(ServerLiveDataController)} Subscribe: Connected tool not ready");
            return;
        }

        // The flag is set before StartResampling, so it stays true even when StartResampling
        // returns early for an unknown tool type.
        isSubscribedToTool = true;

        // A new stopwatch per subscription restarts timestamps from zero.
        this.stopwatch = new System.Diagnostics.Stopwatch();
        this.stopwatch.Start();
        if (Log.CheckLogLevel(LogLevel.Debug))
        {
            Log.Write(LogLevel.Debug, $"Subscribing data on LiveDataJSHandler");
        }

        StartResampling(this.tool);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Handlers are detached before UnsubscribeData so that no tool or state event can
                // trigger a new subscription during teardown.
                _currentToolService.CurrentToolChanged -= this.OnToolChanged;
                if (this.tool != null)
                {
                    this.tool.StateChanged -= CurrentTool_StateChanged;
                }
                // This call does nothing when no data subscription is active.
                this.UnsubscribeData();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        // Makes sure a finalizer does not run cleanup a second time after Dispose.
        GC.SuppressFinalize(this);
    }
    #endregion
}
