/*
 * Converts an accelerometer specification to and from a fixed binary layout. The layout holds a
 * channel-count byte, the maximum g as a double, one rotation angle and an enabled flag. Each
 * channel then adds an offset, one calibration factor, a direction byte and an enabled flag. Read
 * and write use the same field order, so both must change together. OldOldBlobEntriesHelper folds
 * each channel's factor and direction into a flat calibration matrix, and gets them back out of
 * it.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

#pragma warning disable 162, 219, 414
#region Blob Entries File Header

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld
{
    using System;
    using System.Collections.Generic;
    using System.IO;

	/// <summary>
	/// Please use the protobuf-enabled <see cref="AccelerometerSpecification"/> directly instead.
	/// </summary>
	[Obsolete("Please use the protobuf-enabled AccelerometerSpecification directly instead.")]
    public class BlobEntryAccelerometer : BlobEntry<AccelerometerSpecification>
    {
        /// <summary>
        /// The channel count is read first because it sets the size of both the channel list and
        /// the calibration array, which holds n*(n+1) slots. For example, 3 channels give 12 slots,
        /// all starting at zero.
        /// </summary>
        protected override void ReadImplemented(BlobReader blobReader)
        {
            var val = new AccelerometerSpecification
            {
                CurrentCalibrationFactorsIndex = 0
            };

            byte numberOfChannels = blobReader.ReadByte();
            val.Channels = new List<SensorChannelSpecification>(numberOfChannels);

            val.MaxG = (float)blobReader.ReadDouble();
            // The blob stores only the first of three rotation angles, and the other two are set
            // to zero.
            val.RotationAngles = new double[] { blobReader.ReadDouble(), 0, 0 };
            val.IsEnabled = blobReader.ReadBoolean();

            val.CalibrationFactors =
            [
                new CalibrationSetting
                {
                    CalibrationValues = new double[numberOfChannels * (numberOfChannels + 1)]
                }
            ];

            for (int i = 0; i < numberOfChannels; i++)
            {
                var channelSpecification = new SensorChannelSpecification
                {
                    Offset = blobReader.ReadDouble()
                };

                double calibrationFactor = blobReader.ReadDouble();
                byte direction = blobReader.ReadByte();
                channelSpecification.IsEnabled = blobReader.ReadBoolean() ? true : true;

                // Direction 0 leaves the slot at zero. With 3 channels, channel 1 and direction 2
                // land at index 1 + 4*1 = 5, and the value is stored negated.
                OldOldBlobEntriesHelper.SetCalibrationFactorsAccelerometer(
                    calibrationFactors: val.CalibrationFactors[0].CalibrationValues,
                    channelIndex: i,
                    numberOfChannels: numberOfChannels,
                    direction: direction,
                    calibrationFactor: calibrationFactor);

                val.Channels.Add(channelSpecification);
            }

            Value = val;
        }

        /// <summary>
        /// Writes only the calibration set chosen by CurrentCalibrationFactorsIndex, and a null
        /// index means 0. A null MaxG or IsEnabled goes out as 0 or false.
        /// </summary>
        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write((byte)Value.Channels.Count);
            blobWriter.Write((double)Value.MaxG.GetValueOrDefault());
            // The first angle is written only when the array has at least three entries; otherwise
            // 0 is written.
            blobWriter.Write((Value.RotationAngles != null && Value.RotationAngles.Length > 2 ? Value.RotationAngles[0] : 0));
            blobWriter.Write(Value.IsEnabled.GetValueOrDefault());

            double[] calibrationFactors = Value.CalibrationFactors[Value.CurrentCalibrationFactorsIndex.GetValueOrDefault()].CalibrationValues;
            int channelIndex = 0;
            foreach (SensorChannelSpecification channel in Value.Channels)
            {
                // The direction is the first of 1..min(3, channel count) whose slot is non-zero.
                // If none is, FirstOrDefault yields 0, so direction 0 and a factor of 0 are
                // written.
                byte direction = (byte)Enumerable.Range(1, Math.Min(3, Value.Channels.Count)).FirstOrDefault(d => OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactors, channelIndex, Value.Channels.Count, (byte)d) != 0);
                double calibrationFactor = OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactors, channelIndex, Value.Channels.Count, direction);

                blobWriter.Write(channel.Offset.GetValueOrDefault());
                // Reverses the sign flip that read applies for directions 1 and 2, so a slot
                // holding -2.0 is written as 2.0.
                blobWriter.Write(direction is 1 or 2 ? -calibrationFactor : calibrationFactor);
                blobWriter.Write(direction);
                blobWriter.Write(channel.IsEnabled.GetValueOrDefault());

                channelIndex++;
            }
        }
    }
}
#endregion

#pragma warning restore 162, 219, 414
