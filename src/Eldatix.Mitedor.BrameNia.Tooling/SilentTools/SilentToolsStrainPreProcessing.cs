/*
 * Builds strain pre-processing for silent tools by wrapping each source strain channel in an
 * AverageOffsetSubtract stage and publishing the stages' subtracted outputs as Channels.
 */
using System.Linq;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

public class SilentToolsStrainPreProcessing : StrainPreProcessingBase
{
    public SilentToolsStrainPreProcessing(IStrainSource strainSource) : base(strainSource, "silenttoolsstrain")
    {
        for (int channelIndex = 0; channelIndex < sourceChannels.Length; channelIndex++)
        {
            // With a BufferSize of 256, this passes 1024 as the first length and 256 as each of
            // the other two.
            sourceChannels[channelIndex]
                = new AverageOffsetSubtract(strainSource, strainSource.Channels[channelIndex], 4 * strainSource.BufferSize,
                    strainSource.BufferSize, description, true, strainSource.BufferSize);
        }
        // Output order matches the source channel order.
        Channels = sourceChannels.Select(c => c.OutputAverageSubtract).ToArray<ISingleDataSource<double>>();
    }
}
