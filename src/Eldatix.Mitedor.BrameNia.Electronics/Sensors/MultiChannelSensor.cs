/*
 * Sensor holding a list of SensorChannel objects, optionally pre-filled with empty channels, which
 * it disposes and clears on Dispose. The static InitializeOutputs turns a channel list into one
 * calibrated output per channel. First each channel's offset is subtracted, then each output is a
 * LinearCombination over all the offset-corrected channels, using its own row of sensitivity
 * constants.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
    public class MultiChannelSensor(Guid sensorTypeGuid) : Sensor(sensorTypeGuid)
    {
        public MultiChannelSensor(Guid sensorTypeGuid, int defaultNumberOfChannelsToInitialize):this(sensorTypeGuid)
        {
            for (int i = 0; i < defaultNumberOfChannelsToInitialize; i++)
            {
                Channels.Add(new SensorChannel());
            }
        }
        public List<SensorChannel> Channels { get; } = [];

        public override void Dispose()
        {
            foreach (var c in Channels)
            {
                c.Dispose();
            }
            // After clearing, Channels is empty, so a later InitializeOutputs call with it returns
            // an empty array.
            Channels.Clear();
        }

        public static ISingleDataSource<double>[] InitializeOutputs(List<SensorChannel> channels, double[]? offsets, double[]? sensitivityConstants)
        {
            var nrOfChannels = channels.Count;
            // Create the output
            var outputs = new ISingleDataSource<double>[nrOfChannels];

            // With zero channels the loops are skipped and an empty array is returned.
            if (nrOfChannels > 0)
            {
                var subtractConstants = new SubtractConstant[nrOfChannels];
                // Offsets that are missing or of the wrong length are replaced by all zeros, so no
                // offset is subtracted.
                if (offsets is null || offsets.Length != nrOfChannels)
                {
                    offsets = new double[nrOfChannels];
                }
                for (int i = 0; i < nrOfChannels; i++)
                {
                    subtractConstants[i] = new SubtractConstant(channels[i], offsets[i]);
                }

                // Expects n rows of n+1 constants, i.e. n*(n+1) values; otherwise a default is
                // built with a 1 at position i of row i. For n=2: rows of 3, ones at indices 0 and
                // 4, giving [1,0,0,0,1,0].
                if (sensitivityConstants is null || sensitivityConstants.Length != nrOfChannels * (nrOfChannels + 1))
                {
                    sensitivityConstants = new double[nrOfChannels * (nrOfChannels + 1)];
                    for (int i = 0; i < nrOfChannels; i++)
                    {
                        sensitivityConstants[i * (nrOfChannels + 2)] = 1;
                    }
                }

                // The linear combination considers that the constants start from A0 so make new arrays that are
                // 5 long per instance, because if not it uses the last row as burden constant.
                for (int i = 0; i < nrOfChannels; i++)
                {
                    // Row i is the n+1 values starting at i*(n+1); every output shares the same
                    // subtractConstants array as its inputs.
                    outputs[i] = new LinearCombination(sensitivityConstants.SubArray(i * (nrOfChannels + 1), nrOfChannels + 1), true, subtractConstants);
                }
            }
            return outputs;
        }
    }
}
