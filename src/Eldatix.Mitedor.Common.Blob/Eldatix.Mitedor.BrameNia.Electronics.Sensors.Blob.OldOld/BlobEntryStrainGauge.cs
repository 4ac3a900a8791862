/*
 * Converts a strain gauge specification to and from a fixed binary layout. The layout starts with
 * a channel-count byte and a register header, followed by one record per channel. Each record
 * holds an offset, a force factor, a deflection factor, a placement code, a direction byte and an
 * enabled flag. Read places each channel's two factors into separate force and deflection
 * matrices, using the same direction for both, through OldOldBlobEntriesHelper. Write recovers one
 * direction per channel from those matrices and writes the header and the records in the order
 * read expects.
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
	/// Please use the protobuf-enabled <see cref="StrainGaugeSpecification"/> directly instead.
	/// </summary>
	[Obsolete("Please use the protobuf-enabled StrainGaugeSpecification directly instead.")]
    public class BlobEntryStrainGauge : BlobEntry<StrainGaugeSpecification>
    {
        /// <summary>
        /// Only the deflection index is set to 0 here. The force index stays unset, and write
        /// treats that as 0.
        /// </summary>
        protected override void ReadImplemented(BlobReader blobReader)
        {
            var val = new StrainGaugeSpecification
            {
                CurrentDeflectionCalibrationFactorsIndex = 0
            };

            byte numberOfChannels = blobReader.ReadByte();

            // Both matrices use n*(n+1) slots, so 4 channels give 20 slots each.
            int numberOfCalibrationFactors = numberOfChannels * (numberOfChannels + 1);

            val.Channels = new List<SensorChannelSpecification>(numberOfChannels);

            val.CalibrationFactorsForce =
            [
                new CalibrationSetting
                {
                    CalibrationValues = new double[numberOfCalibrationFactors]
                }
            ];

            val.CalibrationFactorsDeflection =
            [
                new CalibrationSetting
                {
                    CalibrationValues = new double[numberOfCalibrationFactors]
                }
            ];

            // The header after the channel count is a buffer size byte, 3 filter register bytes, 2
            // mode register bytes, a DAC byte and the enabled flag, in that order.
            val.BufferSize = blobReader.ReadByte();
            val.FilterRegisterBytes = blobReader.ReadBytes(3);
            val.ModeRegisterBytes = blobReader.ReadBytes(2);
            val.DacRegisterByte = blobReader.ReadByte();
            val.IsEnabled = blobReader.ReadBoolean();

            for (int i = 0; i < numberOfChannels; i++)
            {
                var channelSpecification = new SensorChannelSpecification
                {
                    Offset = blobReader.ReadDouble()
                };

                double calibrationFactorForce = blobReader.ReadDouble();
                double calibrationFactorDeflection = blobReader.ReadDouble();

                // The placement code is read so the reader moves on to the direction byte, but its
                // value is not kept.
                uint placementCode = blobReader.ReadUInt32();
                byte direction = blobReader.ReadByte();
                channelSpecification.IsEnabled = blobReader.ReadBoolean() ? true : true;

                // For strain gauges, directions 1 to 3 are stored as given and directions 4 to 6
                // are stored negated, in the same three rows.
                OldOldBlobEntriesHelper.SetCalibrationFactorsStrainGauge(
                    calibrationFactors: val.CalibrationFactorsForce[0].CalibrationValues,
                    channelIndex: i,
                    numberOfChannels: numberOfChannels,
                    direction: direction,
                    calibrationFactor: calibrationFactorForce);

                OldOldBlobEntriesHelper.SetCalibrationFactorsStrainGauge(
                    calibrationFactors: val.CalibrationFactorsDeflection[0].CalibrationValues,
                    channelIndex: i,
                    numberOfChannels: numberOfChannels,
                    direction: direction,
                    calibrationFactor: calibrationFactorDeflection);

                val.Channels.Add(channelSpecification);
            }
            
            Value = val;
        }

        /// <summary>
        /// Uses the calibration set chosen by each current index, and a null index means 0. The
        /// field order must match ReadImplemented exactly.
        /// </summary>
        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write((byte)Value.Channels.Count);
            // The cast keeps only the low 8 bits, which matches the single byte that read takes.
            blobWriter.Write((byte)Value.BufferSize.GetValueOrDefault());
            // Read takes exactly 3 filter bytes and 2 mode bytes, so arrays of any other length
            // would shift every later field.
            blobWriter.Write(Value.FilterRegisterBytes);
            blobWriter.Write(Value.ModeRegisterBytes);
            blobWriter.Write(Value.DacRegisterByte.GetValueOrDefault());
            blobWriter.Write(Value.IsEnabled.GetValueOrDefault());

            double[] calibrationFactorsForce = Value.CalibrationFactorsForce[Value.CurrentForceCalibrationFactorsIndex.GetValueOrDefault()].CalibrationValues;
            double[] calibrationFactorsDeflection = Value.CalibrationFactorsDeflection[Value.CurrentDeflectionCalibrationFactorsIndex.GetValueOrDefault()].CalibrationValues;
            int channelIndex = 0;
            foreach (SensorChannelSpecification channel in Value.Channels)
            {
                // A direction counts if either matrix has a non-zero slot for it, and only 1 to 3
                // can result. For example, a channel read with direction 4 and factor 2.5 holds
                // -2.5 in row 0, so it is written back as direction 1 with -2.5.
                byte direction = (byte)Enumerable.Range(1, Math.Min(3, Value.Channels.Count)).FirstOrDefault(d =>
                    OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactorsForce, channelIndex, Value.Channels.Count, (byte)d) != 0 ||
                    OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactorsDeflection, channelIndex, Value.Channels.Count, (byte)d) != 0);

                blobWriter.Write(channel.Offset.GetValueOrDefault());
                blobWriter.Write(OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactorsForce, channelIndex, Value.Channels.Count, direction));
                blobWriter.Write(OldOldBlobEntriesHelper.GetCalibrationFactor(calibrationFactorsDeflection, channelIndex, Value.Channels.Count, direction));
                // The field is still written so that each channel record keeps the length that
                // read expects.
                blobWriter.Write((uint)0); // placement code, not kept in StrainGaugeSpecification
                blobWriter.Write(direction);
                blobWriter.Write(channel.IsEnabled.GetValueOrDefault());

                channelIndex++;
            }
        }
    }
}
#endregion

#pragma warning restore 162, 219, 414
