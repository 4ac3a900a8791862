/*
 * Groups the processing stages of one tool and turns raw strain channels into derived signals. The
 * strain pre-processing removes an averaged offset from each source channel and smooths each one
 * with an eight-sample moving average. It then combines four of the smoothed channels into three
 * outputs: two pairwise differences and one sum.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Jalvono
{
    /// <summary>
    /// Holds one instance of each processing stage; the setters are internal, so only code in this
    /// assembly can assign them.
    /// </summary>
    public class JalvonoProcessing
    {
        public ToolLevelProcessing ToolLevelAngle { get; internal set; }

        public JalvonoSurfaceQualityProcessing SurfaceQuality { get; internal set; }

        public AccelerationRmsProcessing AccelerationRms { get; internal set; }

        public DeflectionProcessing Deflection { get; internal set; }

        public LoadProcessing Load { get; internal set; }

        public TemperatureProcessing Temperature { get; internal set; }

        public InCutProcessing InCut { get; internal set; }

        public PowerProcessing Power { get; internal set; }
    }

    public class JalvonoStrainPreProcessing : StrainPreProcessingBase
    {
        public JalvonoStrainPreProcessing(IStrainSource strainSource)
            : base(strainSource, "wernerstrain")
        {
            // Every source channel gets its own offset stage, and its window arguments are
            // multiples of the source buffer size, so they scale with it.
            for (int channelIndex = 0; channelIndex < this.sourceChannels.Length; channelIndex++)
            {
                this.sourceChannels[channelIndex] =
                    new AverageOffsetSubtract(
                        strainSource,
                        strainSource.Channels[channelIndex],
                        16 * strainSource.BufferSize,
                        strainSource.BufferSize,
                        this.description,
                        true,
                        strainSource.BufferSize * 4);
            }

            // Only the first four offset channels feed the outputs, so the source must supply at
            // least four channels.
            var movingAverageA = new MovingAverage(this.sourceChannels[0].OutputSubtract, 8);
            var movingAverageB = new MovingAverage(this.sourceChannels[1].OutputSubtract, 8);
            var movingAverageC = new MovingAverage(this.sourceChannels[2].OutputSubtract, 8);
            var movingAverageD = new MovingAverage(this.sourceChannels[3].OutputSubtract, 8);
            // Each difference pairs two channels (A with C, D with B), and the sum uses all four:
            // for example, A=5, B=1, C=2, D=4 give a sum of 12.
            this.Channels = new ISingleDataSource<double>[3];
            this.Channels[0] = new Subtract(movingAverageA, movingAverageC, true);
            this.Channels[1] = new Subtract(movingAverageD, movingAverageB, true);
            var addMulti = new AddMulti(true, movingAverageA, movingAverageB, movingAverageC, movingAverageD);
            this.Channels[2] = addMulti;
        }
    }
}
