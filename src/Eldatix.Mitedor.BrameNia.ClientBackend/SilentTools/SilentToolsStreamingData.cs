/*
 * Exposes a connected SilentTools tool's live readings, such as load, vibration, temperature,
 * battery and in-cut state, as single data sources. Code in this assembly writes to each value
 * through its internal source, and consumers read the same object through its read-only interface.
 * The constructor adds timestamped two-hour histories for load, surface finish and vibration,
 * builds a ProcessStatusHandler from the tool's current app settings, and derives cut time and cut
 * counts from the InCut stream. Call UpdateProcessing to pass changed tool settings on to the
 * handler.
 */
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

public class SilentToolsStreamingData : IStreamingData, IDisposable
{
    private readonly SilentToolsPlusTool connectedTool;

    public SilentToolsStreamingData(SilentToolsPlusTool connectedTool)
    {
        this.connectedTool = connectedTool;

        // Load already exists here because property initializers run before the constructor body.
        // Each value gets the wall-clock time in whole milliseconds since the Unix epoch at the
        // moment it arrives, so a value arriving 1.5 s after the epoch is stored as 1500.
        var observableLoadTimeStamped = Load.Select(input => (Timestamp: (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, Data: input));

        // Replay keeps the values from the last two hours and replays them to each new subscriber
        // before the live values.
        var replayedLoadObservable = observableLoadTimeStamped.Replay(TimeSpan.FromHours(2));
        LoadHistory = replayedLoadObservable;
        // Connect subscribes straight away, so values are buffered from construction onward even
        // before anyone subscribes to LoadHistory.
        replayedLoadObservable.Connect();

        var observableSurfaceFinishTimeStamped = SurfaceFinish.Select(input => (Timestamp: (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, Data: input));

        var replayedSurfaceFinishObservable = observableSurfaceFinishTimeStamped.Replay(TimeSpan.FromHours(2));
        SurfaceFinishHistory = replayedSurfaceFinishObservable;
        replayedSurfaceFinishObservable.Connect();

        var observableVibrationTimeStamped = Vibration.Select(input => (Timestamp: (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, Data: input));

        var replayedVibrationObservable = observableVibrationTimeStamped.Replay(TimeSpan.FromHours(2));
        VibrationHistory = replayedVibrationObservable;
        replayedVibrationObservable.Connect();

        // The handler receives a snapshot of the settings taken at construction time;
        // UpdateProcessing replaces them later.
        ProcessStatusHandler = new ProcessStatusHandler(
            this,
            connectedTool.GetCommonAppSettings(),
            connectedTool.GetAccelerometerAppSettings(),
            SilentToolsPlusTool.PreRecordingBufferLength);
        SetUpCutCounters();
    }
    
#region Public SilentTools Streaming Data

    // internal data source needed to update public observable when called
    internal PassThrough<double> AngleInternal { get; } = new(null);
    /// <summary>
    /// The getter returns the internal instance itself, so readers see every value written through
    /// AngleInternal.
    /// </summary>
    public ISingleDataSource<double> ToolLevelAngle => AngleInternal;
    
    internal PassThrough<bool> AngleValidInternal { get; } = new(null);
    public ISingleDataSource<bool> ToolLevelAngleValid => AngleValidInternal;
    
    internal DataSource<WarningState> ProcessStatusInternal { get; } = new();
    public ISingleDataSource<WarningState> ProcessStatus => ProcessStatusInternal;
    
    /// <summary>
    /// The explicit IStreamingData members hand out the writable sources to code that holds this
    /// object through that interface.
    /// </summary>
    DataSource<WarningState> IStreamingData.ProcessStatusInternal => ProcessStatusInternal;

    internal DataSource<ICollection<string>> ProcessStatusTextInternal { get; } = new();
    public ISingleDataSource<ICollection<string>> ProcessStatusText => ProcessStatusTextInternal;

    DataSource<ICollection<string>> IStreamingData.ProcessStatusTextInternal => ProcessStatusTextInternal;

    /// <summary>
    /// The three cut sources are private, so only SetUpCutCounters and ResetInsertCounters write to
    /// them.
    /// </summary>
    private DataSource<TimeSpan> CurrentCutTimeSource { get; } = new();
    public ISingleDataSource<TimeSpan> CurrentCutTime => CurrentCutTimeSource;
    
    private DataSource<TimeSpan> InsertAccumulatedCutTimeSource { get; } = new();
    public ISingleDataSource<TimeSpan> InsertAccumulatedCutTime => InsertAccumulatedCutTimeSource;
    
    private DataSource<int> InsertCutCountSource { get; } = new();
    public ISingleDataSource<int> InsertCutCount => InsertCutCountSource;
    
    internal PassThrough<double> TemperatureInternal { get; } = new(null);
    public ISingleDataSource<double> Temperature => TemperatureInternal;
    
    internal DataSource<WarningState> TemperatureWarningInternal { get; } = new();
    public ISingleDataSource<WarningState> TemperatureWarning => TemperatureWarningInternal;
    
    DataSource<WarningState> IStreamingData.TemperatureWarningInternal => TemperatureWarningInternal;

    internal PassThrough<double> LoadInternal { get; } = new(null);
    public ISingleDataSource<double> Load => LoadInternal;
    
    public IObservable<(long timestamp, double value)> LoadHistory { get; }
    
    internal PassThrough<double> ForceXInternal { get; } = new(null);
    public ISingleDataSource<double> ForceX => ForceXInternal;
    
    internal PassThrough<double> ForceYInternal { get; } = new(null);
    public ISingleDataSource<double> ForceY => ForceYInternal;
    
    public IObservable<(long Timestamp, double Data)> ForceYHistory { get; }
    
    public ISingleDataSource<double> ForceZ => null;

    internal DataSource<WarningState> LoadWarningInternal { get; } = new();
    public ISingleDataSource<WarningState> LoadWarning => LoadWarningInternal;
    
    DataSource<WarningState> IStreamingData.LoadWarningInternal => LoadWarningInternal;

    internal PassThrough<double> DeflectionInternal { get; } = new(null);
    public ISingleDataSource<double> Deflection => DeflectionInternal;
    
    internal PassThrough<double> SurfaceFinishInternal { get; } = new(null);
    public ISingleDataSource<double> SurfaceFinish => SurfaceFinishInternal;
    
    public IObservable<(long timestamp, double value)> SurfaceFinishHistory { get; }
    
    internal PassThrough<double> VibrationInternal { get; } = new(null);
    public ISingleDataSource<double> Vibration => VibrationInternal;
    
    public IObservable<(long timestamp, double value)> VibrationHistory { get; }

    internal DataSource<WarningState> VibrationWarningInternal { get; } = new();
    public ISingleDataSource<WarningState> VibrationWarning => VibrationWarningInternal;
    
    DataSource<WarningState> IStreamingData.VibrationWarningInternal => VibrationWarningInternal;

    internal PassThrough<bool> InCutInternal { get; } = new(null);
    public ISingleDataSource<bool> InCut => InCutInternal;
    
    internal PassThrough<double> InCutCertaintyInternal { get; } = new(null);
    public ISingleDataSource<double> InCutCertainty => InCutCertaintyInternal;
    
    internal ProcessStatusHandler ProcessStatusHandler { get; }
    
    internal PassThrough<double> BatteryPercentageInternal { get; } = new(null);
    public ISingleDataSource<double> BatteryPercentage => BatteryPercentageInternal;
    
    internal PassThrough<bool> BatteryChargingInternal { get; } = new(null);
    public ISingleDataSource<bool> BatteryCharging => BatteryChargingInternal;
    
    internal PassThrough<bool> ExternalPowerConnectedInternal { get; } = new(null);
    public ISingleDataSource<bool> ExternalPowerConnected => ExternalPowerConnectedInternal;

    internal PassThrough<TimeSpan> BatteryTimeRemainingEmptyInternal { get; } = new(null);
    public ISingleDataSource<TimeSpan> BatteryTimeRemainingEmpty => BatteryTimeRemainingEmptyInternal;

    internal PassThrough<bool> BatteryConnectedInternal { get; } = new(null);
    public ISingleDataSource<bool> BatteryConnected => BatteryConnectedInternal;

#endregion
    
    /// <summary>
    /// Only a change in InCut starts or ends a cut, and repeated equal values are ignored for that
    /// purpose. Example: true at 0 s and true at 3 s publish a current cut of 3 s. Then false at
    /// 3.5 s counts one cut and adds 3 s to the total, because the total uses the last published
    /// value, not the time at which the cut ended.
    /// </summary>
    private void SetUpCutCounters()
    {
        InCut.Subscribe(value =>
        {
            if (value != IsInCut)
            {
                IsInCut = value;

                if (value)
                {
                    InCutStart = DateTime.UtcNow;
                }
                else
                {
                    // A cut of 2 s or less still adds to the accumulated time but does not raise
                    // the cut count.
                    if (CurrentCutTime.Output > TimeSpan.FromSeconds(2))
                    {
                        InsertCutCountSource.AddData(InsertCutCountSource.Output + 1);
                    }
                    AccumulatedInCutTime += CurrentCutTime.Output;
                }
            }

            // Every true value, not just the first one, refreshes the running cut time.
            if (value)
            {
                CurrentCutTimeSource.AddData(DateTime.UtcNow - InCutStart);
                // The published total is the stored total plus the running cut, so it grows during
                // a cut. AccumulatedInCutTime itself changes only when the cut ends.
                InsertAccumulatedCutTimeSource.AddData(AccumulatedInCutTime + CurrentCutTime.Output);
            }
        });
    }
    
    /// <summary>
    /// IsInCut and InCutStart are left alone, so after a reset in the middle of a cut, the next
    /// true value again measures the cut from its original start.
    /// </summary>
    public void ResetInsertCounters()
    {
        CurrentCutTimeSource.AddData(TimeSpan.Zero);
        AccumulatedInCutTime = TimeSpan.Zero;
        InsertAccumulatedCutTimeSource.AddData(AccumulatedInCutTime);
        InsertCutCountSource.AddData(0);
    }

    /// <summary>
    /// This is state shared with the InCut callback. InCutStart is meaningful only while IsInCut is
    /// true, and IsInCut starts as false, so an initial false value does nothing.
    /// </summary>
    private DateTime InCutStart;
    private TimeSpan AccumulatedInCutTime;
    private bool IsInCut;
    
    public void SetProcessMonitor(ToolProcessMonitor monitor) => ProcessStatusHandler.ProcessMonitor = monitor;

    /// <summary>
    /// The only thing disposed here is the handler; the replay connections made in the constructor
    /// are not released.
    /// </summary>
    public void Dispose() => ProcessStatusHandler?.Dispose();

    /// <summary>
    /// This re-reads both settings objects from the tool and hands them to the handler; the handler
    /// keeps the old ones until this is called.
    /// </summary>
    public void UpdateProcessing()
    {
        ProcessStatusHandler.CurrentCommonAppSettings = connectedTool.GetCommonAppSettings();
        ProcessStatusHandler.CurrentAccelerometerAppSettings = connectedTool.GetAccelerometerAppSettings();
    }
}
