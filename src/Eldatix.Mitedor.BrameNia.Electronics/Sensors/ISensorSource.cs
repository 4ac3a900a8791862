using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

/// <summary>
/// A source of sensor signals (a sensor module type, or a stand-in of one).
/// </summary>
public interface ISensorSource
{
}

/// <summary>
/// Samples that arrive in buffers of <see cref="BufferSize"/> at <see cref="SampleRate"/> (Hz).
/// </summary>
public interface IBufferSampling
{
    double SampleRate { get; }

    int BufferSize { get; }
}

/// <summary>
/// One signal with a description, polled on request where the module doesn't stream it.
/// </summary>
public interface ISensorSourceWithDescription
{
    ISingleDataSource<double> Source { get; }

    string Description { get; }

    bool IsPollable { get; }

    void Poll();
}

public interface IAccelerometerSource : ISensorSource, IBufferSampling
{
    new double SampleRate { get; }

    new int BufferSize { get; }

    [RecordingValue("AccelerometerXNormalized", DataClassification.Normalized, SensorDataTypeIds.AccelerometerXNormalizedGuid, IsBufferedSampling = true)]
    ISingleDataSource<double> X { get; }

    [RecordingValue("AccelerometerYNormalized", DataClassification.Normalized, SensorDataTypeIds.AccelerometerYNormalizedGuid, IsBufferedSampling = true)]
    ISingleDataSource<double> Y { get; }

    ISingleDataSource<double> Z { get; }

    /// <summary>
    /// The number of channels of each accelerometer; a sensor index picks one accelerometer.
    /// </summary>
    int[] NumberOfAccelerometerSensorChannels { get; }

    ISingleDataSource<double> GetXFromSensorIndex(int index);

    ISingleDataSource<double> GetYFromSensorIndex(int index);

    ISingleDataSource<double> GetZFromSensorIndex(int index);
}

public interface IStrainSource : ISensorSource, IBufferSampling
{
    new double SampleRate { get; }

    new int BufferSize { get; }

    IList<ISingleDataSource<double>> Channels { get; }
}

public interface ITemperatureSource : ISensorSource
{
    IReadOnlyCollection<TemperatureSensorSource> Sources { get; }

    IEnumerable<ISensorSourceWithDescription> GetAllSources();
}

public interface IRawAdcSource : ISensorSource
{
    IReadOnlyCollection<RawAdcSensorSource> Sources { get; }

    IEnumerable<ISensorSourceWithDescription> GetAllSources();
}

public interface IRelativeHumiditySource : ISensorSource
{
    ISingleDataSource<double> RelativeHumidity { get; }

    bool IsPollable { get; }

    void Poll();
}

public interface IPowerSupplySource : ISensorSource
{
    bool IsPollable { get; }

    void Poll();
}

public interface IBatterySource : ISensorSource
{
    ISingleDataSource<double> AccumulatedChargeUsed { get; }

    ISingleDataSource<double> Percentage { get; }

    ISingleDataSource<bool> Charging { get; }

    ISingleDataSource<bool> ExternalPowerConnected { get; }

    ISingleDataSource<TimeSpan> TimeRemainingEmpty { get; }

    ISingleDataSource<bool> BatteryConnected { get; }

    double CalculatePercentage(double currentSingleCellVoltage);

    Task<ValueResponse<double>> GetBatteryVoltageAsync();
}

/// <summary>
/// A sensor module whose accelerometers are calibrated by the tool's calibration.
/// </summary>
public interface INeedAccelerometerCalibration
{
    IReadOnlyList<Accelerometer> Accelerometers { get; }

    bool IsOffsetCalibrationNeeded { get; }

    /// <summary>
    /// The reference directions (one per calibration step, one sign per axis), where the module has them.
    /// </summary>
    IReadOnlyList<sbyte[]> References { get; }
}
