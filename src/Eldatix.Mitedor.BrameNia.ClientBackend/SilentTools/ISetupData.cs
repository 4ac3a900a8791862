/*
 * Exposes tool setup: target angle and cut detection sensitivity as data sources with synchronous
 * setters, availability flags for temperature, load, deflection and surface quality, temperature
 * and load limits, surface finish and vibration partitions, and the current process preset name.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

public interface ISetupData
{
    ISingleDataSource<double> TargetAngle { get; }
    void SetTargetAngle(double targetAngle);

    bool IsTemperatureAvailable { get; }
    double TemperatureMaximum { get; }
    double TemperatureMinimum { get; }

    bool IsLoadAvailable { get; }
    double LoadMaximum { get; }

    double LoadMinimum { get; }

    bool IsDeflectionAvailable { get; }

    bool IsSurfaceQualityAvailable { get; }
    IReadOnlyList<Partition> SurfaceFinishPartitions { get; }
    IReadOnlyList<Partition> VibrationPartitions { get; }

    string CurrentProcessPresetName { get; }

    ISingleDataSource<double> CutDetectionSensitivity { get; }

    void SetCutDetectionSensitivity(double targetCutDetectionSensitivity);
}
