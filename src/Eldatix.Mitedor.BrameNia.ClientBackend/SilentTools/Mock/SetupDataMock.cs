/*
 * Provides fixed setup values for running without real hardware. All availability flags are true
 * and the temperature and load ranges are constant. Target angle and cut detection sensitivity sit
 * in data sources that only change through the explicit ISetupData setters.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;

public class SetupDataMock : ISetupData
{
    /// <summary>
    /// Target angle holder; it is written only through ISetupData.SetTargetAngle, and is exposed
    /// read-only through TargetAngle.
    /// </summary>
    private readonly DataSource<double> targetAngleDataSource = new();

    /// <summary>
    /// The ranges touch end to end and cover 0.0 to 1.0, with shared boundaries such as 0.1 and
    /// 0.3.
    /// </summary>
    public IReadOnlyList<Partition> SurfaceFinishPartitions { get; } = new List<Partition>
    {
        new Partition { Index = 1, Id = "Finishing", Start = 0.0, End = 0.1 },
        new Partition { Index = 2, Id = "Medium",    Start = 0.1, End = 0.3 },
        new Partition { Index = 3, Id = "Roughing",  Start = 0.3, End = 1.0 }
    };

    /// <summary>
    /// Two ranges split at 0.2, together covering 0.0 to 1.0.
    /// </summary>
    public IReadOnlyList<Partition> VibrationPartitions { get; } = new List<Partition>
    {
        new Partition { Index = 1, Id = "Acceptable",     Start = 0.0, End = 0.2 },
        new Partition { Index = 2, Id = "Not Acceptable", Start = 0.2, End = 1.0 }
    };

    /// <summary>
    /// Unlike the other sources, this one is constructed with 0.5.
    /// </summary>
    private readonly DataSource<double> cutDetectionSensitivityDataSource = new(0.5);

    public SetupDataMock()
    {
    }

    public ISingleDataSource<double> TargetAngle => targetAngleDataSource;
    public bool IsTemperatureAvailable => true;
    public double TemperatureMaximum => 75.0;
    public double TemperatureMinimum => 0.0;
    public bool IsLoadAvailable => true;
    public double LoadMaximum => 1.0;
    public double LoadMinimum => 0.0;
    public bool IsDeflectionAvailable => true;
    public bool IsSurfaceQualityAvailable => true;
    public string CurrentProcessPresetName => "Default";
    public ISingleDataSource<double> CutDetectionSensitivity => cutDetectionSensitivityDataSource;

    /// <summary>
    /// Explicit interface member, so callers need an ISetupData reference to reach it.
    /// </summary>
    void ISetupData.SetCutDetectionSensitivity(double cutDetectionSensitivity)
    {
        cutDetectionSensitivityDataSource.AddData(cutDetectionSensitivity);
    }

    private readonly DataSource<double> inCutCertainty = new();

    public ISingleDataSource<double> InCutCertainty => inCutCertainty;
    
    void ISetupData.SetTargetAngle(double targetAngle)
    {
        targetAngleDataSource.AddData(targetAngle);
    }
}
