/*
 * Simulates a live tool sensor feed by pushing random-walk values into DataSource objects that the
 * IStreamingData members expose. StartSignalGeneration first builds synthetic history streams and
 * then starts three timers, and StopSignalGeneration disposes the timers and the replay
 * connections. The one-second event timer flips the shared flags isInCut and isVibrating and
 * updates scaleFactor. The two sample timers read those flags to shape each new value, then call
 * HandleProcessStatus, which turns the current field values into warning states and status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;

public class StreamingDataMock : IStreamingData
{
    /// <summary>
    /// Period of the angle, temperature, surface finish and vibration samples, and the spacing of
    /// their synthetic history points.
    /// </summary>
    private static readonly TimeSpan AccelerationSourceInterval = TimeSpan.FromMilliseconds(80);
    private static readonly TimeSpan LoadSourceInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan EventInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// 101 minutes is 6060 s, which gives 75,750 history points at 80 ms and 121,200 load points at
    /// 50 ms.
    /// </summary>
    private static readonly TimeSpan HistoryLength = TimeSpan.FromMinutes(101);

    /// <summary>
    /// Read-only views over the writable DataSource members declared below.
    /// </summary>
    public ISingleDataSource<double> ToolLevelAngle => AngleDataSource;
    public ISingleDataSource<bool> ToolLevelAngleValid => AngleValidDataSource;
    public ISingleDataSource<WarningState> ProcessStatus => ProcessStatusDataSource;
    public ISingleDataSource<ICollection<string>> ProcessStatusText => ProcessStatusTextDataSource;
    public ISingleDataSource<TimeSpan> CurrentCutTime => CurrentCutTimeDataSource;
    public ISingleDataSource<TimeSpan> InsertAccumulatedCutTime => InsertAccumulatedCutTimeDataSource;
    public ISingleDataSource<int> InsertCutCount => InsertCutCountDataSource;
    public ISingleDataSource<double> Temperature => TemperatureDataSource;
    public ISingleDataSource<WarningState> TemperatureWarning => TemperatureWarningDataSource;
    public ISingleDataSource<double> Load => LoadDataSource;
    public ISingleDataSource<WarningState> LoadWarning => LoadWarningDataSource;
    public ISingleDataSource<double> Deflection => DeflectionDataSource;
    public ISingleDataSource<double> SurfaceFinish => SurfaceFinishDataSource;
    public ISingleDataSource<double> Vibration => VibrationDataSource;
    public ISingleDataSource<WarningState> VibrationWarning => VibrationWarningDataSource;
    public IObservable<(long timestamp, double value)> LoadHistory { get; private set; }
    public IObservable<(long timestamp, double value)> SurfaceFinishHistory { get; private set; }
    public IObservable<(long timestamp, double value)> VibrationHistory { get; private set; }

    public ISingleDataSource<bool> InCut => throw new System.NotImplementedException();
    public ISingleDataSource<double> InCutCertainty => throw new System.NotImplementedException();
    
    public ISingleDataSource<double> BatteryPercentage => BatteryPercentageDataSource;
    public ISingleDataSource<bool> BatteryCharging => throw new System.NotImplementedException();
    public ISingleDataSource<TimeSpan> BatteryTimeRemainingEmpty => throw new System.NotImplementedException();
    public ISingleDataSource<bool> BatteryConnected => throw new System.NotImplementedException();

    /// <summary>
    /// Explicit interface members that hand the writable sources to callers typed as
    /// IStreamingData.
    /// </summary>
    DataSource<WarningState> IStreamingData.ProcessStatusInternal => ProcessStatusDataSource;
    DataSource<ICollection<string>> IStreamingData.ProcessStatusTextInternal => ProcessStatusTextDataSource;
    DataSource<WarningState> IStreamingData.TemperatureWarningInternal => TemperatureWarningDataSource;
    DataSource<WarningState> IStreamingData.LoadWarningInternal => LoadWarningDataSource;
    DataSource<WarningState> IStreamingData.VibrationWarningInternal => VibrationWarningDataSource;

    public DataSource<double> AngleDataSource { get; } = new();
    public DataSource<bool> AngleValidDataSource { get; } = new();
    public DataSource<WarningState> ProcessStatusDataSource { get; } = new();
    public DataSource<ICollection<string>> ProcessStatusTextDataSource { get; } = new();
    public DataSource<TimeSpan> CurrentCutTimeDataSource { get; } = new();
    public DataSource<TimeSpan> InsertAccumulatedCutTimeDataSource { get; } = new();
    public readonly DataSource<int> InsertCutCountDataSource = new();
    public readonly DataSource<double> TemperatureDataSource = new();
    public readonly DataSource<WarningState> TemperatureWarningDataSource = new();
    public readonly DataSource<double> LoadDataSource = new();
    public readonly DataSource<WarningState> LoadWarningDataSource = new();
    public DataSource<double> DeflectionDataSource { get; } = new();
    public DataSource<double> SurfaceFinishDataSource { get; } = new();
    public DataSource<double> VibrationDataSource { get; } = new();
    public DataSource<WarningState> VibrationWarningDataSource { get; } = new();
    public DataSource<double> BatteryPercentageDataSource { get; } = new();
    public ISingleDataSource<double> ForceY { get; }
    public ISingleDataSource<double> ForceX { get; }
    public ISingleDataSource<double> ForceZ { get; }
    public ISingleDataSource<bool> ExternalPowerConnected { get; } = new DataSource<bool>(false);

    /// <summary>
    /// Doubled five times when a cut starts (1 to 32) and halved five times when it ends, with a
    /// floor of 1. Most in-cut amplitudes are multiplied by it.
    /// </summary>
    private double scaleFactor = 1;
    /// <summary>
    /// Starts at 20 and is held at 20 or above while no cut is running.
    /// </summary>
    private double temperature = 20;
    /// <summary>
    /// Connect handles of the replay history streams. DisposeConnections disposes them and clears
    /// the list.
    /// </summary>
    private readonly List<IDisposable> connections = [];
    private List<(long, double)> _LoadHistory;
    private List<(long, double)> _SurfaceFinishHistory;
    private List<(long, double)> _VibrationHistory;
    private System.Threading.Timer newData1Timer;
    private System.Threading.Timer newData2Timer;
    private System.Threading.Timer eventTimer;
    private DateTime lastCutStart;
    private DateTime lastCutEnd;
    /// <summary>
    /// Sum of the durations of finished cuts since the last ResetInsertCounters.
    /// </summary>
    private TimeSpan accumulatedCutTime;
    private bool isInCut;
    private bool isVibrating;
    private double angle;
    private double surfaceFinish;
    private double vibration;
    private double load;
    private double deflection;

    /// <summary>
    /// Setting lastCutEnd to now means the first cut can begin only once more than 5 seconds have
    /// passed, because EventTimerCallback checks that gap.
    /// </summary>
    public void StartSignalGeneration()
    {
        GenerateHistoryData();
        
        lastCutEnd = DateTime.UtcNow;
        newData1Timer = new System.Threading.Timer(NewData1TimerCallback, null, AccelerationSourceInterval, AccelerationSourceInterval);
        newData2Timer = new System.Threading.Timer(NewData2TimerCallback, null, LoadSourceInterval, LoadSourceInterval);
        eventTimer = new System.Threading.Timer(EventTimerCallback, null, EventInterval, EventInterval);
    }

    /// <summary>
    /// Each timer is nulled after Dispose, so the null-conditional calls make a repeated Stop
    /// harmless.
    /// </summary>
    public void StopSignalGeneration()
    {
        newData1Timer?.Dispose();
        newData1Timer = null;
        newData2Timer?.Dispose();
        newData2Timer = null;
        eventTimer?.Dispose();
        eventTimer = null;
        
        DisposeConnections();
    }

    private void GenerateHistoryData()
    {
        var r = new Random();
        var now = DateTime.UtcNow;
        var size = (int)(HistoryLength / AccelerationSourceInterval);
        var loadSize = (int)(HistoryLength / LoadSourceInterval);
        _SurfaceFinishHistory = new List<(long Time, double value)>(size);
        _VibrationHistory = new List<(long Time, double value)>(size);
        _LoadHistory = new List<(long Time, double value)>(loadSize);

        for (var i = 0; i < size; i++)
        {
            // Unix milliseconds, oldest first. For i = 0 the point is size × 80 ms (101 minutes)
            // before now, and the last point is 80 ms before now.
            var time = (long)(now - DateTime.UnixEpoch - (size - i) * AccelerationSourceInterval).TotalMilliseconds;
            // t = i × 0.08 s, so the 0.2 Hz sine has a 5 s period. Values fall between 0.45 and
            // 0.8 including up to 0.05 of noise.
            var surfaceFinishValue = 0.6 + 0.15 * Math.Sin(1.3 + 0.2 * 2 * Math.PI * i * AccelerationSourceInterval.TotalSeconds) + 0.05 * r.NextDouble();
            // A 0.45 Hz sine of amplitude 0.05 around 0.2, plus up to 0.3 of noise, gives values
            // from 0.15 to 0.55.
            var vibrationValue = 0.2 + 0.05 * Math.Sin(2.2 + 0.45 * 2 * Math.PI * i * AccelerationSourceInterval.TotalSeconds) + 0.3 * r.NextDouble();

            _SurfaceFinishHistory.Add((time, surfaceFinishValue));
            _VibrationHistory.Add((time, vibrationValue));
        }

        for (var i = 0; i < loadSize; i++)
        {
            var time = (long)(now - DateTime.UnixEpoch - (loadSize - i) * LoadSourceInterval).TotalMilliseconds;
            // The 0.075 Hz sine repeats about every 13.3 s. Values fall between 0.2 and 0.7
            // including up to 0.1 of noise.
            var loadValue = 0.4 + 0.2 * Math.Sin(0.075 * 2 * Math.PI * i * LoadSourceInterval.TotalSeconds) + 0.1 * r.NextDouble();
            _LoadHistory.Add((time, loadValue));
        }

        // The synthetic points are followed by live values stamped with wall-clock time when they
        // are emitted. Replay keeps only the newest `size` items, so each live value pushes out
        // the oldest point. Connecting at once lets the buffer fill before anyone subscribes.
        IConnectableObservable<(long Time, double value)> subject =
            _SurfaceFinishHistory.ToObservable().Concat(SurfaceFinish.Select(value => ((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, value))).Replay(size);
        SurfaceFinishHistory = subject;
        connections.Add(subject.Connect());

        subject =
            _VibrationHistory.ToObservable().Concat(Vibration.Select(value => ((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, value))).Replay(size);
        VibrationHistory = subject;
        connections.Add(subject.Connect());
        
        subject =
            _LoadHistory.ToObservable().Concat(Load.Select(value => ((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds, value))).Replay(loadSize);
        LoadHistory = subject;
        connections.Add(subject.Connect());
    }

    private void DisposeConnections()
    {
        foreach (var connection in connections)
            connection.Dispose();
        connections.Clear();
    }

    /// <summary>
    /// Runs every 80 ms. Inside a cut, the angle moves by up to ±0.5 × scaleFactor per tick within
    /// ±45, and vibration drifts up or down by up to 0.05 within 0 to 0.8 depending on isVibrating.
    /// Outside a cut, the angle stays within ±1 and vibration is zero.
    /// </summary>
    private void NewData1TimerCallback(object state)
    {
        var random = new Random();
        
        if (isInCut)
        {
            angle += (-0.5 + random.NextDouble()) * scaleFactor;
            angle = angle.SetBetween(-45, 45);
            // Moves toward 80 by 0.1% of the gap plus noise. At 20 the step is 0.06 plus up to
            // 0.05.
            temperature += (80 - temperature) * 0.001 + random.NextDouble() * 0.05;
            // With scaleFactor at 32 this is 0.48. Outside a cut it is 0.01 × scaleFactor.
            surfaceFinish = 0.015 * scaleFactor;
            if (isVibrating)
                vibration += random.NextDouble() * 0.05;
            else
                vibration -= random.NextDouble() * 0.05;
            vibration = vibration.SetBetween(0, 0.8);
        }
        else
        {
            angle += (-0.5 + random.NextDouble()) * 0.05;
            angle = angle.SetBetween(-1, 1);
            // Decays by 0.1% plus up to 0.05 per tick, floored at 20.
            temperature -= temperature * 0.001 + random.NextDouble() * 0.05;
            if (temperature < 20)
                temperature = 20;
            surfaceFinish = 0.01 * scaleFactor;
            vibration = 0;
        }
        
        AngleDataSource.AddData(angle);
        TemperatureDataSource.AddData(temperature);
        // Noise is added only to the published values. HandleProcessStatus checks the stored
        // fields, which have no noise.
        SurfaceFinishDataSource.AddData(surfaceFinish + random.NextDouble() * 0.01);
        VibrationDataSource.AddData(vibration + random.NextDouble() * 0.01);
        HandleProcessStatus();
    }

    /// <summary>
    /// Runs every 50 ms. At scaleFactor 32, a cut gives a load of 0.64 and a deflection of 3.2
    /// before noise.
    /// </summary>
    private void NewData2TimerCallback(object state)
    {
        var random = new Random();
        
        if (isInCut)
        {
            load = 0.02 * scaleFactor;
            deflection = 0.1 * scaleFactor;
        }
        else
        {
            load = 0;
            deflection = 0;
        }
        
        LoadDataSource.AddData(load + random.NextDouble() * 0.01);
        DeflectionDataSource.AddData(deflection + random.NextDouble() * 0.01);
        HandleProcessStatus();
    }

    /// <summary>
    /// Runs once a second and takes exactly one branch. If idle for more than 5 s, a 30% chance
    /// starts a cut. If in a cut for more than 15 s and not vibrating, a 30% chance ends it.
    /// Otherwise it may toggle vibration during a cut, or angle validity while idle.
    /// </summary>
    private void EventTimerCallback(object state)
    {
        var now = DateTime.UtcNow;
        var random = new Random();
        
        if (!isInCut && (now - lastCutEnd).TotalSeconds > 5 && random.NextDouble() > 0.7)
        {
            // Five ticks 40 ms apart ramp scaleFactor from 1 to 32 over about 200 ms.
            Observable.Interval(TimeSpan.FromMilliseconds(40)).Take(5).Subscribe(IncreaseScaleFactor);
            isInCut = true;
            lastCutStart = DateTime.UtcNow;
        }
        else if (isInCut && !isVibrating && (now - lastCutStart).TotalSeconds > 15 &&
                 random.NextDouble() > 0.7)
        {
            Observable.Interval(TimeSpan.FromMilliseconds(40)).Take(5).Subscribe(DecreaseScaleFactor);
            isInCut = false;
            lastCutEnd = DateTime.UtcNow;
            // Increments the last published count, then adds the finished cut's last published
            // duration to the running total.
            InsertCutCountDataSource.AddData(InsertCutCount.Output + 1);
            accumulatedCutTime += CurrentCutTime.Output;
        }
        else if (isInCut)
        {
            // Each second in a cut has a 10% chance of flipping isVibrating.
            if (!isVibrating && random.NextDouble() > 0.9)
                isVibrating = true;
            else if (isVibrating && random.NextDouble() > 0.9)
                isVibrating = false;
        }
        else
        {
            // While idle, a 10% chance per second inverts the last published validity flag.
            if (random.NextDouble() > 0.9)
                AngleValidDataSource.AddData(!ToolLevelAngleValid.Output);
        }
    }

    /// <summary>
    /// Called by both sample timers, about 32.5 times a second. A warning source is written only
    /// when its state changes. Overall status is Critical if any warning is active, Normal during a
    /// cut, and None otherwise.
    /// </summary>
    private void HandleProcessStatus()
    {
        var now = DateTime.UtcNow;

        List<string> states = [];

        if (isInCut)
        {
            states.Add("inCut");
            // Elapsed time of the running cut. The accumulated total adds that value to the
            // finished cuts.
            CurrentCutTimeDataSource.AddData(now - lastCutStart);
            InsertAccumulatedCutTimeDataSource.AddData(accumulatedCutTime + CurrentCutTime.Output);
        }

        if (temperature > 60)
        {
            if (TemperatureWarning.Output != WarningState.Critical)
                TemperatureWarningDataSource.AddData(WarningState.Critical);
            states.Add("temperatureWarning");
        }
        else if (TemperatureWarning.Output != WarningState.None)
        {
            TemperatureWarningDataSource.AddData(WarningState.None);            
        }

        // Compares the stored vibration, without noise, against 0.2.
        if (vibration > 0.2)
        {
            if (VibrationWarning.Output != WarningState.Critical)
                VibrationWarningDataSource.AddData(WarningState.Critical);
            states.Add("vibrationWarning");
        }
        else if (VibrationWarning.Output != WarningState.None)
        {
            VibrationWarningDataSource.AddData(WarningState.None);            
        }

        if (load > 0.8)
        {
            if (LoadWarning.Output != WarningState.Critical)
                LoadWarningDataSource.AddData(WarningState.Critical);
            states.Add("loadWarning");
        }
        else if (LoadWarning.Output != WarningState.None)
        {
            LoadWarningDataSource.AddData(WarningState.None);
        }

        // A new list is built on every call, so each emission is its own collection.
        ProcessStatusTextDataSource.AddData(states);

        // Only the three warning entries contain "Warning". The "inCut" entry does not match.
        if (states.Where(text => text.Contains("Warning")).Any())
        {
            ProcessStatusDataSource.AddData(WarningState.Critical);
        }
        else if (states.Contains("inCut"))
        {
            ProcessStatusDataSource.AddData(WarningState.Normal);
        }
        else
        {
            ProcessStatusDataSource.AddData(WarningState.None);
        }
    }

    /// <summary>
    /// The tick count is ignored, and each tick doubles the factor.
    /// </summary>
    private void IncreaseScaleFactor(long count)
    {
        scaleFactor *= 2;
        Log.Write(LogLevel.Trace, "Streaming mock: Increase scale factor: {0}", scaleFactor);
    }

    /// <summary>
    /// Halving with a floor of 1: 32 gives 16, 8, 4, 2, 1, and 3 gives 1.5 and then 1.
    /// </summary>
    private void DecreaseScaleFactor(long count)
    {
        var value = scaleFactor / 2;
        if (value < 1)
            value = 1;
        Log.Write(LogLevel.Trace, "Streaming mock: Decrease scale factor: {0}", value);
        scaleFactor = value;
    }

    /// <summary>
    /// Moving lastCutStart to now makes a running cut's CurrentCutTime restart from zero on the
    /// next status update.
    /// </summary>
    public void ResetInsertCounters()
    {
        InsertCutCountDataSource.AddData(0);
        InsertAccumulatedCutTimeDataSource.AddData(TimeSpan.Zero);
        accumulatedCutTime = TimeSpan.Zero;
        lastCutStart = DateTime.UtcNow;
        CurrentCutTimeDataSource.AddData(TimeSpan.Zero);
    }

    /// <summary>
    /// Only writes a debug log entry and changes no state.
    /// </summary>
    internal void ResetLoadOffset()
    {
        Log.Write(LogLevel.Debug, "Load offset reset");
    }

    /// <summary>
    /// Does nothing. Timers and replay connections are released only by StopSignalGeneration.
    /// </summary>
    public void Dispose()
    { }

    public void UpdateProcessing()
    {
        throw new System.NotImplementedException();
    }
}
