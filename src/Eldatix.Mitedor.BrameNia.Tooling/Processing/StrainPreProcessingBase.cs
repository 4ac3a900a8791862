/*
 * Abstract base for strain pre-processing that wraps one strain source as the sensor input and
 * holds one offset-subtracting unit per strain channel, which it resets and disposes together.
 * Subclasses set Channels and fill each sourceChannels entry.
 */
using System;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public abstract class StrainPreProcessingBase: IDisposable, ISensorInputSource
    {
        protected readonly string description;

        protected readonly AverageOffsetSubtract[] sourceChannels;

        [RecordingValue("StrainPreProcessed", DataClassification.Raw, "a29bd1dd-aef4-4bc1-a4de-9b4873bd9994", IsBufferedSampling = true)]
        public ISingleDataSource<double>[] Channels { get; protected set; }

        public ISensorSource[] InputSource { get; protected set; }

        public StrainPreProcessingBase(IStrainSource strainSource, string description = "strain")
        {
            InputSource = new ISensorSource[] { strainSource };

            // The array is sized to the source's channel count but left empty; ResetOffsets and
            // Dispose touch every entry, so subclasses must fill all of them first.
            sourceChannels = new AverageOffsetSubtract[strainSource.Channels.Count];
        }

        public void ResetOffsets(bool useOldAverage = false)
        {
            foreach (var channel in sourceChannels)
                channel.ResetOffset(useOldAverage);
        }

        public void Dispose()
        {
            foreach (var channel in sourceChannels)
                channel.Dispose();
        }
    }
}
