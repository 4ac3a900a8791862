using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public abstract class InCutCertaintySource : SensorProcessing
    {
        protected InCutCertaintySource(params ISensorSource[] sensorSource) : base(sensorSource)
        {
        }

        /// <summary>
        /// DataSource containing the x, y data representing in-cut
        /// given a certain weight. 
        /// 
        /// If the x, y value is low or zero, the given point in time 
        /// is assumed to be out-of-cut. If the x, y value is high, the tool is in-cut.
        /// </summary>
        public ISingleDataSource<double> OutputInCutCertainty { get; protected set; }

        public double Weight { get; protected set; } = 1.0;
    }
}
