/*
 * Declares the live values of a tool sensor that a client can read: tool angle, process status and
 * cut times, load and force components, deflection, surface finish, vibration, temperature, in-cut
 * state and battery state. The warning and status values also appear as internal members that
 * expose DataSource objects, visible only inside this assembly, next to the read-only
 * ISingleDataSource views.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Collections.Generic;
using System;
using System.Reactive.Subjects;
using Common;
using Common.Processing;

public interface IStreamingData : IDisposable
{
    ISingleDataSource<double> ToolLevelAngle { get; }
    ISingleDataSource<bool> ToolLevelAngleValid { get; }

    ISingleDataSource<WarningState> ProcessStatus { get; }
    ISingleDataSource<ICollection<string>> ProcessStatusText { get; }
    ISingleDataSource<TimeSpan> CurrentCutTime { get; }
    ISingleDataSource<TimeSpan> InsertAccumulatedCutTime { get; }
    ISingleDataSource<int> InsertCutCount { get; }
    /// <summary>
    /// Internal interface members can only be used from this assembly, so outside code sees just
    /// the ISingleDataSource members.
    /// </summary>
    internal DataSource<WarningState> ProcessStatusInternal { get; }
    internal DataSource<ICollection<string>> ProcessStatusTextInternal { get; }
    void ResetInsertCounters();

    ISingleDataSource<double> Temperature { get; }
    ISingleDataSource<WarningState> TemperatureWarning { get; }
    internal DataSource<WarningState> TemperatureWarningInternal { get; }

    ISingleDataSource<double> Load { get; }

    ISingleDataSource<double> ForceX { get; }

    ISingleDataSource<double> ForceY { get; }

    ISingleDataSource<double> ForceZ { get; }

    ISingleDataSource<WarningState> LoadWarning { get; }
    /// <summary>
    /// Each history emits a pair of timestamp and value for every sample pushed to its subscribers.
    /// </summary>
    IObservable<(long timestamp, double value)> LoadHistory { get; }

    internal DataSource<WarningState> LoadWarningInternal { get; }

    ISingleDataSource<double> Deflection { get; }

    ISingleDataSource<double> SurfaceFinish { get; }
    IObservable<(long timestamp, double value)> SurfaceFinishHistory { get; }


    ISingleDataSource<double> Vibration { get; }
    IObservable<(long timestamp, double value)> VibrationHistory { get; }
    ISingleDataSource<WarningState> VibrationWarning { get; }
    internal DataSource<WarningState> VibrationWarningInternal { get; }

    ISingleDataSource<bool> InCut { get; }

    ISingleDataSource<double> InCutCertainty { get; }

    ISingleDataSource<double> BatteryPercentage { get; }

    ISingleDataSource<bool> BatteryCharging { get; }

    ISingleDataSource<bool> ExternalPowerConnected { get; }
    ISingleDataSource<TimeSpan> BatteryTimeRemainingEmpty { get; }

    ISingleDataSource<bool> BatteryConnected { get; }

    void UpdateProcessing();
}
