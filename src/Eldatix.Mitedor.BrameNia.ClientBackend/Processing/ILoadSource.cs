/*
 * Describes a load measurement source that exposes streaming data, resets its load zero offset,
 * and starts deflection or force calibrations by returning the calibrator object for each.
 */
using System;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Processing;

public interface ILoadSource
{
    /// <summary>
    /// This is nullable, so callers must handle a source that has no streaming data.
    /// </summary>
    IStreamingData? StreamingData { get; }

    /// <summary>
    /// Resets zero-offset for load
    /// </summary>
    void ResetLoadOffset();

    DeflectionCalibrator StartDeflectionCalibration();

    /// <summary>
    /// This overload lets the caller set the sample count, step tolerance and minimum R-squared.
    /// </summary>
    DeflectionCalibrator StartDeflectionCalibration(int sampleCount, double stepTolerance, double minimumRsquared);

    /// <summary>
    /// The path parameter is optional and defaults to null.
    /// </summary>
    ForceCalibrator StartForceCalibration(int sampleCount, double minimumRsquared, string? path = null);
    DateTime? LastDeflectionCalibration { get; }

    bool IsAutoStrainReset { get; }

    void StartStrainOffsetTriggering();
    void StopStrainOffsetTriggering();
}
