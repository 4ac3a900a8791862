/*
 * Maps a channel's single calibration factor and its direction byte to and from a flat calibration
 * matrix with n*(n+1) slots. Direction 0 means no entry.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

#region Blob Entries File Header

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld
{
    using System.IO;

    public static class OldOldBlobEntriesHelper
    {
        /// <summary>
        /// Directions 1, 2 and 6 are stored negated. Directions 3, 4 and 5 are stored as given.
        /// </summary>
        public static void SetCalibrationFactorsAccelerometer(double[] calibrationFactors, int channelIndex, int numberOfChannels, byte direction, double calibrationFactor)
        {
            if (direction == 0)
            {
                return;
            }

            // (direction - 1) % 3 folds directions 1 to 6 onto three rows with a stride of n+1.
            // For example, direction 4 uses the same row as direction 1.
            int calibrationIndex = channelIndex + (numberOfChannels + 1) * ((direction - 1) % 3);
            calibrationFactors[calibrationIndex] = direction is 1 or 2 or 6 ? -calibrationFactor : calibrationFactor;
        }

        public static void SetCalibrationFactorsStrainGauge(double[] calibrationFactors, int channelIndex, int numberOfChannels, byte direction, double calibrationFactor)
        {
            if (direction == 0)
            {
                return;
            }

            int calibrationIndex = channelIndex + (numberOfChannels + 1) * ((direction - 1) % 3);
            calibrationFactors[calibrationIndex] = direction <= 3 ? calibrationFactor : -calibrationFactor;
        }

        /// <summary>
        /// Returns 0 for direction 0, the stored value for directions 1 to 3, and the negated value
        /// for directions 4 to 6.
        /// </summary>
        public static double GetCalibrationFactor(double[] calibrationFactors, int channelIndex, int numberOfChannels, byte direction)
        {
            if (direction == 0)
            {
                return 0;
            }

            int calibrationIndex = channelIndex + (numberOfChannels + 1) * ((direction - 1) % 3);
            return direction <= 3 ? calibrationFactors[calibrationIndex] : -calibrationFactors[calibrationIndex];
        }
    }
}
#endregion
