/*
 * Exposes live values of a connected tool as data sources, and derives two-hour time-stamped
 * histories, cut time and a cut count from them. Values written into the internal properties reach
 * callers through the public read-only views, and five of them also feed the history streams. The
 * constructor wires the histories first. It then creates a process-status handler from the tool's
 * current settings, passing it this object, and finally subscribes the cut counters to the in-cut
 * signal. UpdateProcessing and SetProcessMonitor later refresh the handler's settings and monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;

public class JalvonoStreamingData : IStreamingData, IDisposable
{
    private readonly JalvonoTool connectedTool;

    public JalvonoStreamingData(JalvonoTool connectedTool)
    {
        this.connectedTool = connectedTool;

        // Load is grouped into 60 ms windows, and empty windows are dropped. Each remaining window
        // becomes one point: milliseconds since the Unix epoch at the moment the window closes,
        // paired with the mean of the window's values. For example, 2, 4 and 6 arriving within one
        // window yield (now, 4.0). Replay keeps the points from the last two hours for every later
        // subscriber.
        var loadHistory = Observable
                      .Replay(
                          Load.Buffer(TimeSpan.FromMilliseconds(60))
                              .Where(l => l.Any())
                              .Select(input => (
                                                   (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds,
                                                   input.Average()
                                               )),
                          TimeSpan.FromHours(2));
        LoadHistory = loadHistory;
        // Connecting right away starts recording before anyone subscribes, so late subscribers
        // still receive up to two hours of earlier points.
        loadHistory.Connect();

        // Unlike the other histories, ForceY uses Sample. Each 60 ms period emits only its latest
        // value rather than an average, and a period with no new value emits nothing.
        var forceYHistory = Observable
                        .Replay(
                            ForceY.Sample(TimeSpan.FromMilliseconds(60))
                                  .Select(input => (
                                                       (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds,
                                                       input
                                                   )),
                            TimeSpan.FromHours(2));
        ForceYHistory = forceYHistory;
        forceYHistory.Connect();

        // Same 60 ms averaging and two-hour replay as the load history; the vibration and
        // accelerometer surface-finish histories below work the same way.
        var surfaceFinishHistory = Observable
                               .Replay(
                                   SurfaceFinish.Buffer(TimeSpan.FromMilliseconds(60))
                                                .Where(l => l.Any())
                                                .Select(input => (
                                                                     (long)(DateTime.UtcNow -
                                                                            DateTime.UnixEpoch).TotalMilliseconds,
                                                                     input.Average()
                                                                 )),
                                   TimeSpan.FromHours(2));
        SurfaceFinishHistory = surfaceFinishHistory;
        surfaceFinishHistory.Connect();

        var vibrationHistory = Observable
                           .Replay(
                               Vibration.Buffer(TimeSpan.FromMilliseconds(60))
                                        .Where(l => l.Any())
                                        .Select(input => (
                                                             (long)(DateTime.UtcNow -
                                                                    DateTime.UnixEpoch).TotalMilliseconds,
                                                             input.Average()
                                                         )),
                               TimeSpan.FromHours(2));
        VibrationHistory = vibrationHistory;
        vibrationHistory.Connect();

        var surfaceFinishAccHistory = Observable
                                  .Replay(
                                      SurfaceFinishAcc
                                          .Buffer(TimeSpan.FromMilliseconds(60))
                                          .Where(l => l.Any())
                                          .Select(input => (
                                                               (long)(DateTime.UtcNow -
                                                                      DateTime.UnixEpoch).TotalMilliseconds,
                                                               input.Average()
                                                           )),
                                      TimeSpan.FromHours(2));
        SurfaceFinishAccHistory = surfaceFinishAccHistory;
        surfaceFinishAccHistory.Connect();

        // The handler is built after the histories are connected. It receives this instance and a
        // snapshot of the tool's common and accelerometer settings, so later settings changes
        // reach it only through UpdateProcessing.
        ProcessStatusHandler = new ProcessStatusHandler(this, connectedTool.GetCommonAppSettings(),
                                                        connectedTool.GetAccelerometerAppSettings(),
                                                        JalvonoTool.PreRecordingBufferLength);

        SetUpCutCounters();
    }

    internal PassThrough<double> AngleInternal { get; }             = new();
    internal PassThrough<bool> AngleValidInternal { get; }          = new();
    internal DataSource<WarningState> ProcessStatusInternal { get; } = new();
    internal DataSource<ICollection<string>> ProcessStatusTextInternal { get; } =
        new();

    public ISingleDataSource<double> ToolLevelAngle => AngleInternal;
    public ISingleDataSource<bool> ToolLevelAngleValid => AngleValidInternal;

    public ISingleDataSource<WarningState> ProcessStatus => ProcessStatusInternal;

    /// <summary>
    /// The explicit interface members give IStreamingData callers the writable sources, while the
    /// public properties expose only a read-only view of the same objects.
    /// </summary>
    DataSource<WarningState> IStreamingData.ProcessStatusInternal => ProcessStatusInternal;

    public ISingleDataSource<ICollection<string>> ProcessStatusText => ProcessStatusTextInternal;

    DataSource<ICollection<string>> IStreamingData.ProcessStatusTextInternal => ProcessStatusTextInternal;

    private DataSource<TimeSpan> CurrentCutTimeSource { get; } = new();
    private DataSource<TimeSpan> InsertAccumulatedCutTimeSource { get; } = new();
    private DataSource<int> InsertCutCountSource { get; }                = new();

    public ISingleDataSource<TimeSpan> CurrentCutTime => CurrentCutTimeSource;
    public ISingleDataSource<TimeSpan> InsertAccumulatedCutTime => InsertAccumulatedCutTimeSource;
    public ISingleDataSource<int> InsertCutCount => InsertCutCountSource;

    internal PassThrough<double> TemperatureInternal { get; }                     = new();
    internal DataSource<WarningState> TemperatureWarningInternal { get; } = new();

    public ISingleDataSource<double> Temperature => TemperatureInternal;

    public ISingleDataSource<WarningState> TemperatureWarning => TemperatureWarningInternal;

    DataSource<WarningState> IStreamingData.TemperatureWarningInternal => TemperatureWarningInternal;

    internal PassThrough<double> LoadInternal { get; }             = new();
    internal PassThrough<double> ForceXInternal { get; }           = new();
    internal PassThrough<double> ForceYInternal { get; }           = new();
    internal PassThrough<double> ForceZInternal { get; }           = new();
    internal DataSource<WarningState> LoadWarningInternal { get; } = new();

    public ISingleDataSource<double> Load => LoadInternal;

    public IObservable<(long timestamp, double value)> LoadHistory { get; }

    public ISingleDataSource<double> ForceX => ForceXInternal;

    public ISingleDataSource<double> ForceY => ForceYInternal;

    public IObservable<(long TimeStamRelativeToUnixEpoch, double Value)> ForceYHistory { get; }

    public ISingleDataSource<double> ForceZ => ForceZInternal;

    public ISingleDataSource<WarningState> LoadWarning => LoadWarningInternal;

    DataSource<WarningState> IStreamingData.LoadWarningInternal => LoadWarningInternal;

    internal PassThrough<double> DeflectionInternal { get; } = new();

    public ISingleDataSource<double> Deflection => DeflectionInternal;

    internal PassThrough<double> SurfaceFinishInternal { get; }   = new();
    internal PassThrough<double> VibrationInternal { get; }       = new();
    internal DataSource<WarningState> VibrationWarningInternal { get; } = new();

    public ISingleDataSource<double> SurfaceFinish => SurfaceFinishInternal;

    public IObservable<(long timestamp, double value)> SurfaceFinishHistory { get; }

    public ISingleDataSource<double> Vibration => VibrationInternal;

    public IObservable<(long timestamp, double value)> VibrationHistory { get; }

    public ISingleDataSource<WarningState> VibrationWarning => VibrationWarningInternal;

    DataSource<WarningState> IStreamingData.VibrationWarningInternal => VibrationWarningInternal;

    internal PassThrough<double> SurfaceFinishAccInternal { get; } = new();

    public ISingleDataSource<double> SurfaceFinishAcc => SurfaceFinishAccInternal;

    public IObservable<(long TimeStamRelativeToUnixEpoch, double Value)> SurfaceFinishAccHistory { get; }

    internal PassThrough<bool> InCutInternal { get; } = new();

    public ISingleDataSource<bool> InCut => InCutInternal;

    internal PassThrough<double> InCutCertaintyInternal { get; } = new();

    public ISingleDataSource<double> InCutCertainty => InCutCertaintyInternal;

    // Battery
    internal PassThrough<double> BatteryPercentageInternal { get; }
        = new PassThrough<double>();

    public ISingleDataSource<double> BatteryPercentage => BatteryPercentageInternal;

    internal PassThrough<bool> BatteryChargingInternal { get; }
        = new PassThrough<bool>();

    public ISingleDataSource<bool> BatteryCharging => BatteryChargingInternal;

    internal PassThrough<bool> ExternalPowerConnectedInternal { get; }
        = new PassThrough<bool>();

    public ISingleDataSource<bool> ExternalPowerConnected => ExternalPowerConnectedInternal;

    internal PassThrough<TimeSpan> BatteryTimeRemainingEmptyInternal { get; }
        = new PassThrough<TimeSpan>();

    public ISingleDataSource<TimeSpan> BatteryTimeRemainingEmpty => BatteryTimeRemainingEmptyInternal;

    internal PassThrough<bool> BatteryConnectedInternal { get; }
        = new PassThrough<bool>();

    public ISingleDataSource<bool> BatteryConnected => BatteryConnectedInternal;

    internal ProcessStatusHandler ProcessStatusHandler { get; }

    /// <summary>
    /// Counts cuts and sums cut time from the in-cut signal, keeping its state in the three fields
    /// declared after this method.
    /// </summary>
    private void SetUpCutCounters()
    {
        InCut.Subscribe(value =>
        {
            // Only transitions enter this block: repeated true or false readings skip it. An
            // initial false is ignored because IsInCut starts false.
            if (value != IsInCut)
            {
                IsInCut = value;
                if (value)
                {
                    InCutStart = DateTime.UtcNow;
                }
                else
                {
                    // CurrentCutTime still holds the value set by the last true reading, so a cut
                    // is measured up to that reading, not up to the false one. For example, true
                    // at 0 s and at 3 s, then false at 3.5 s, gives 3 s, which counts as a cut.
                    // Cuts of 2 s or less still add to the total time but not to the count.
                    if (CurrentCutTime.Output > TimeSpan.FromSeconds(2))
                    {
                        InsertCutCountSource.AddData(InsertCutCountSource.Output + 1);
                    }
                    AccumulatedInCutTime += CurrentCutTime.Output;
                }
            }

            // Every true reading, including the first of a cut, refreshes the running cut time and
            // the insert total (completed cuts plus the running cut). These values therefore
            // advance only as often as InCut emits true.
            if (value)
            {
                CurrentCutTimeSource.AddData(DateTime.UtcNow - InCutStart);
                InsertAccumulatedCutTimeSource.AddData(AccumulatedInCutTime + CurrentCutTime.Output);
            }
        });
    }

    /// <summary>
    /// Shared state of the cut-counter subscription; IsInCut defaults to false, so the first cut
    /// starts on the first true reading.
    /// </summary>
    private DateTime InCutStart;
    private TimeSpan AccumulatedInCutTime;
    private bool    IsInCut;

    /// <summary>
    /// Zeroes the three published counters and the accumulated total but keeps IsInCut and
    /// InCutStart. If called during a cut, the next true reading sets the current cut time back to
    /// the time elapsed since that cut began.
    /// </summary>
    public void ResetInsertCounters()
    {
        CurrentCutTimeSource.AddData(TimeSpan.Zero);
        AccumulatedInCutTime = TimeSpan.Zero;
        InsertAccumulatedCutTimeSource.AddData(AccumulatedInCutTime);
        InsertCutCountSource.AddData(0);
    }

    /// <summary>
    /// Pulls fresh settings from the tool into the existing handler instead of creating a new one.
    /// </summary>
    public void UpdateProcessing()
    {
        ProcessStatusHandler.CurrentCommonAppSettings = connectedTool.GetCommonAppSettings();
        ProcessStatusHandler.CurrentAccelerometerAppSettings = connectedTool.GetAccelerometerAppSettings();
    }

    public void Dispose()
    {
        ProcessStatusHandler?.Dispose();
    }

    /// <summary>
    /// Replaces the monitor used by the handler, which the constructor has already created.
    /// </summary>
    public void SetProcessMonitor(ToolProcessMonitor monitor)
    {
        ProcessStatusHandler.ProcessMonitor = monitor;
    }
}
