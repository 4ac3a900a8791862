/*
 * Builds an in-cut certainty signal from two strain channels of a preprocessing stage. Each
 * channel passes through a MovingAverage of 4, the pair is combined by Vector2Length, and the
 * result is divided by a clamped maximum to give OutputInCutCertainty.
 */
using System;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class InCutCertaintyStrain : InCutCertaintySource
    {
        public InCutCertaintyStrain(StrainPreProcessingBase input, double? inCutCertaintyStrainMaximum, double weight) 
            : base(input.InputSource)
        {
            Weight = weight;
            PreProcessing = input;

            // Channels must hold at least two entries, and only indices 0 and 1 are used.
            var movingAverageChannel0 = new MovingAverage(input.Channels[0], 4);
            var movingAverageChannel1 = new MovingAverage(input.Channels[1], 4);

            AddProcessingUnit("movingAverageChannel0", movingAverageChannel0);
            AddProcessingUnit("movingAverageChannel1", movingAverageChannel1);

            var total = new Vector2Length(movingAverageChannel0, movingAverageChannel1);
            AddProcessingUnit("total", total);

            // The divisor is never below 1. Null gives 1, 0.5 becomes 1 and 8 stays 8, so there is
            // no division by zero.
            var inCutStrain = new DivideConstant(total, Math.Max(inCutCertaintyStrainMaximum ?? 1 , 1));
            AddProcessingUnit("inCutStrain", inCutStrain);

            OutputInCutCertainty = inCutStrain;
        }

        public StrainPreProcessingBase PreProcessing { get; }
    }
}
