/*
 * Reads and writes strain calibration arrays kept in a sensor module's blob container, where each
 * array lives in a calibration set keyed by a sensor-type id of 1 and a calibration-type id. The
 * readers take the first set in the container's Calibration list whose CalibrationSensorTypeId is
 * 1 (null counts as 1) and whose CalibrationTypeId matches, and return a new array copied from its
 * values. ISensorModule overloads fall back to a zero-filled array sized by GetNumberOfValues,
 * while BlobContainer overloads return null. The public setters all go through
 * SetCalibrationValues, which validates input, creates a missing set and replaces its values.
 */
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.Tooling.Calibration;

public static class CalibrationValuesHelperStrain
{
    public static int GetNumberOfValues(this ISensorModule sensorModule)
    {
        // A JalvonoSensor module gets 4 values and any other module gets 3; both the readers'
        // fallback size and the setters' length check depend on this count.
        return sensorModule.SpecificSensorModule is JalvonoSensor ? 4 : 3;
    }

    public static double[] GetCalibrationForceX(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        // If Calibration is null, no set matches, or the matched set's Calibration is null, the
        // whole chain yields null. When duplicate matching sets exist, only the first one is read.
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 0).FirstOrDefault()?.Calibration?.ToArray();
        // For example, a non-Jalvono module with no stored set for type 0 gets [0, 0, 0], so
        // callers never receive null from this overload.
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationForceX(this BlobContainer blobContainer)
    {
        // Without a module to size a default, this overload returns null whenever the
        // ISensorModule version would fall back to zeros, so callers must check for null.
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 0).FirstOrDefault()?.Calibration?.ToArray();
    }

    public static double[] GetCalibrationForceY(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 1).FirstOrDefault()?.Calibration?.ToArray();
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationForceY(this BlobContainer blobContainer)
    {
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 1).FirstOrDefault()?.Calibration?.ToArray();
    }

    public static double[] GetCalibrationForceZ(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 5).FirstOrDefault()?.Calibration?.ToArray();
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationForceZ(this BlobContainer blobContainer)
    {
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 5).FirstOrDefault()?.Calibration?.ToArray();
    }

    public static double[] GetCalibrationDeflectionX(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 2).FirstOrDefault()?.Calibration?.ToArray();
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationDeflectionX(this BlobContainer blobContainer)
    {
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 2).FirstOrDefault()?.Calibration?.ToArray();
    }

    public static double[] GetCalibrationDeflectionY(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 3).FirstOrDefault()?.Calibration?.ToArray();
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationDeflectionY(this BlobContainer blobContainer)
    {
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 3).FirstOrDefault()?.Calibration?.ToArray();
    }

    public static double[] GetCalibrationDeviation(this ISensorModule sensorModule)
    {
        var numberOfValues = sensorModule.GetNumberOfValues();
        // The deviation values use calibration-type id 4 and follow the same lookup and zero-fill
        // rules as the other readers.
        var values = sensorModule.Blob.Container.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 4).FirstOrDefault()?.Calibration?.ToArray();
        values ??= new double[numberOfValues];
        return values;
    }

    public static double[] GetCalibrationDeviation(this BlobContainer blobContainer)
    {
        return blobContainer.Calibration?.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == 4).FirstOrDefault()?.Calibration?.ToArray();
    }

    /// <summary>
    /// Writes the values for one calibration type, creating the container list and the set when
    /// they are missing. It throws before changing anything if the module is not an IStrainSource,
    /// values is null or the length is wrong.
    /// </summary>
    private static void SetCalibrationValues(ISensorModule sensorModule, StrainCalibrationType strainCalibrationType, double[] values)
    {
        if (sensorModule.SpecificSensorModule is IStrainSource == false)
        {
            throw new ArgumentException("SensorModule is not a IStrainSource", nameof(sensorModule));
        }
        ArgumentNullException.ThrowIfNull(values, nameof(values));
        var numberOfValues = sensorModule.GetNumberOfValues();
        // For example, a JalvonoSensor module needs exactly 4 values, so passing 3 throws here and
        // leaves the stored calibration unchanged.
        if (values.Length != numberOfValues)
        {
            throw new ArgumentException("Wrong number of calibration values");
        }
        // Creates an empty list when the container has none, so the lookup and Add below cannot
        // fail on null.
        sensorModule.Blob.Container.Calibration ??= [];
        var strainCalibrationTypeId = (int)strainCalibrationType;
        // Uses the same matching rule as the readers, so a set stored with a null sensor-type id
        // is updated rather than duplicated. Only the first match is updated.
        var calibrationSet = sensorModule.Blob.Container.Calibration.Where(cs => (cs.CalibrationSensorTypeId ?? 1) == 1 && cs.CalibrationTypeId == strainCalibrationTypeId).FirstOrDefault();
        if (calibrationSet is null)
        {
            // New sets store the sensor-type id explicitly as 1 rather than leaving it null.
            calibrationSet = new()
            {
                CalibrationSensorTypeId = 1,
                CalibrationTypeId = strainCalibrationTypeId
            };
            sensorModule.Blob.Container.Calibration.Add(calibrationSet);
        }
        // Copies the array, so later changes to the caller's array do not reach the stored set.
        calibrationSet.Calibration = [.. values];
        calibrationSet.UpdateLastModified();
    }

    /// <summary>
    /// Each public setter only chooses the StrainCalibrationType and inherits every validation and
    /// exception from SetCalibrationValues.
    /// </summary>
    public static void SetCalibrationForceX(this ISensorModule sensorModule, double[] values)
    {
        SetCalibrationValues(sensorModule, StrainCalibrationType.ForceX, values);
    }

    public static void SetCalibrationForceY(this ISensorModule sensorModule, double[] values)
    {
        SetCalibrationValues(sensorModule, StrainCalibrationType.ForceY, values);
    }

    public static void SetCalibrationDeflectionX(this ISensorModule sensorModule, double[] values)
    {
        SetCalibrationValues(sensorModule, StrainCalibrationType.DeflectionX, values);
    }

    public static void SetCalibrationDeflectionY(this ISensorModule sensorModule, double[] values)
    {
        SetCalibrationValues(sensorModule, StrainCalibrationType.DeflectionY, values);
    }

    public static void SetCalibrationDeviation(this ISensorModule sensorModule, double[] values)
    {
        SetCalibrationValues(sensorModule, StrainCalibrationType.Deviation, values);
    }
}
