/*
 * Holds the setup reported for the silent tools. The properties are set internally, and consumers
 * read them through ISetupData. The two explicit setters push new values into the data sources.
 * Each setter has an effect only when the source really is a DataSource<double>.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    public class SilentToolsSetupData : ISetupData
    {
        public bool IsTemperatureAvailable { get; internal set; }
        public double TemperatureMaximum { get; internal set; }
        public double TemperatureMinimum { get; internal set; }
        public bool IsLoadAvailable { get; internal set; }
        public double LoadMaximum { get; internal set; }
        public double LoadMinimum { get; internal set; }
        public bool IsDeflectionAvailable { get; internal set; }
        public bool IsSurfaceQualityAvailable { get; internal set; }
        public IReadOnlyList<Partition> SurfaceFinishPartitions { get; internal set; }
        public IReadOnlyList<Partition> VibrationPartitions { get; internal set; }

        public string CurrentProcessPresetName { get; internal set; }
        public ISingleDataSource<double> CutDetectionSensitivity { get; internal set; }

        /// <summary>
        /// If CutDetectionSensitivity is null or another ISingleDataSource type, the cast yields
        /// null and the value is silently dropped.
        /// </summary>
        void ISetupData.SetCutDetectionSensitivity(double targetCutDetectionSensitivity)
        {
            (CutDetectionSensitivity as DataSource<double>)?.AddData(targetCutDetectionSensitivity);
        }
        
        /// <summary>
        /// This cast always succeeds, because TargetAngle is fixed at construction to a
        /// DataSource&lt;double&gt; and has no setter.
        /// </summary>
        void ISetupData.SetTargetAngle(double targetAngle)
        {
            (TargetAngle as DataSource<double>)?.AddData(targetAngle);
        }
        
        public ISingleDataSource<double> TargetAngle { get; } = new DataSource<double>();
    }
}
