/*
 * Chooses the active calibration preset from a sensor specification, with one method for the
 * accelerometer list and one each for the strain gauge force and deflection lists. All three
 * follow the same steps: a missing or empty list returns false with a null result. Otherwise a
 * null index means the first preset, and an index at or past the list's Count is replaced by 0 and
 * logged as a warning instead of throwing. The specification objects are only read, never changed,
 * so the bad stored index stays in place and logs again on every call.
 */
using System;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

public static class SensorBlobExtensions
{
    public static bool TryGetCurrentCalibrationSetting(this AccelerometerSpecification accelerometer,
        out CalibrationSetting? currentCalibrationSetting)
    {
        // When the list is null, the lifted comparison null > 0 is false, so null and empty lists
        // both fall through to the false result.
        if (accelerometer.CalibrationFactors?.Count > 0)
        {
            var calibrationFactorIndex = accelerometer.CurrentCalibrationFactorsIndex ?? 0;

            // Example: with 3 presets and a stored index of 5, preset 0 is returned and the
            // warning reports index 5 and Count 3.
            if (calibrationFactorIndex >= accelerometer.CalibrationFactors.Count)
            {
                calibrationFactorIndex = 0;
                Log.Write(LogLevel.Warning, $"{nameof(AccelerometerSpecification.CurrentCalibrationFactorsIndex)}({accelerometer.CurrentCalibrationFactorsIndex}) is out of range of {nameof(AccelerometerSpecification.CalibrationFactors)} (Count: {accelerometer.CalibrationFactors.Count}). Using preset index 0 instead.");
            }

            currentCalibrationSetting = accelerometer.CalibrationFactors[calibrationFactorIndex];
            return true;
        }

        currentCalibrationSetting = null;
        return false;
    }

    public static bool TryGetCurrentForceCalibrationSetting(this StrainGaugeSpecification strainGauge,
        out CalibrationSetting? currentCalibrationSetting)
    {
        // The same selection as the accelerometer method, but using the force list and its own
        // index, which is separate from the deflection index.
        if (strainGauge.CalibrationFactorsForce?.Count > 0)
        {
            var calibrationFactorIndex = strainGauge.CurrentForceCalibrationFactorsIndex ?? 0;

            if (calibrationFactorIndex >= strainGauge.CalibrationFactorsForce.Count)
            {
                calibrationFactorIndex = 0;
                Log.Write(LogLevel.Warning, $"{nameof(StrainGaugeSpecification.CurrentForceCalibrationFactorsIndex)}({strainGauge.CurrentForceCalibrationFactorsIndex}) is out of range of {nameof(StrainGaugeSpecification.CalibrationFactorsForce)} (Count: {strainGauge.CalibrationFactorsForce.Count}). Using preset index 0 instead.");
            }

            currentCalibrationSetting = strainGauge.CalibrationFactorsForce[calibrationFactorIndex];
            return true;
        }

        currentCalibrationSetting = null;
        return false;
    }

    public static bool TryGetCurrentDeflectionCalibrationSetting(this StrainGaugeSpecification strainGauge,
        out CalibrationSetting? currentCalibrationSetting)
    {
        // The same selection again for the deflection list and the deflection index, so force and
        // deflection presets can point at different entries.
        if (strainGauge.CalibrationFactorsDeflection?.Count > 0)
        {
            var calibrationFactorIndex = strainGauge.CurrentDeflectionCalibrationFactorsIndex ?? 0;

            if (calibrationFactorIndex >= strainGauge.CalibrationFactorsDeflection.Count)
            {
                calibrationFactorIndex = 0;
                Log.Write(LogLevel.Warning, $"{nameof(StrainGaugeSpecification.CurrentDeflectionCalibrationFactorsIndex)}({strainGauge.CurrentDeflectionCalibrationFactorsIndex}) is out of range of {nameof(StrainGaugeSpecification.CalibrationFactorsDeflection)} (Count: {strainGauge.CalibrationFactorsDeflection.Count}). Using preset index 0 instead.");
            }

            currentCalibrationSetting = strainGauge.CalibrationFactorsDeflection[calibrationFactorIndex];
            return true;
        }

        currentCalibrationSetting = null;
        return false;
    }
}
