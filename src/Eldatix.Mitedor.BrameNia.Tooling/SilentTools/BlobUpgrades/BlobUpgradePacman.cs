/*
 * Steps a stored sensor blob through versions 2 to 4, and each step stamps its version number.
 * UpgradeTo2 replaces the flat calibration list with typed calibration sets. UpgradeTo3 fills in a
 * missing sensor placement. UpgradeTo4 tags every set with a sensor type. Because UpgradeTo4 walks
 * the list that UpgradeTo2 creates, the steps must run in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Pacman;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlobUpgrades
{
    internal class BlobUpgradePacman : IBlobUpgrade<PacmanSensor>
    {
        static void UpgradeTo2(BlobContainer blobContainer)
        {
            blobContainer.Calibration = new List<CalibrationSet>();
            var dt = DateTime.UtcNow;

            // List.GetRange throws unless there are at least 18 old values. A range of all zeros
            // yields no set: for example, 15 zeros followed by 0.2, 0, 0 gives only a BackSide
            // set.
            List<double> firstAxisValues = blobContainer.OldCalibrationValues.GetRange(0, 15);
            if (firstAxisValues.Any(v => v != 0.0))
            {
                blobContainer.Calibration.Add(
                    new CalibrationSet
                    {
                        CalibrationTypeId = (int)CalibrationType.Roughing,
                        LastModified = dt,
                        Calibration = firstAxisValues
                    });
            }
            
            List<double> secondAxisValues = blobContainer.OldCalibrationValues.GetRange(15, 3);
            if (secondAxisValues.Any(v => v != 0.0))
            {
                blobContainer.Calibration.Add(
                    new CalibrationSet
                    {
                        CalibrationTypeId = (int)CalibrationType.BackSide,
                        LastModified = dt,
                        Calibration = secondAxisValues
                    });
            }

            blobContainer.OldCalibrationValues = null;
            blobContainer.Version = 2;
        }

        static void UpgradeTo3(BlobContainer blobContainer)
        {
            // An existing placement is kept; only a missing one defaults to Back.
            if (!blobContainer.SensorPlacement.HasValue)
            {
                blobContainer.SensorPlacement = (int)Electronics.SensorPlacement.Back;
            }

            blobContainer.Version = 3;
        }

        private static void UpgradeTo4(BlobContainer blobContainer)
        {
            // Every set gets InsertRoughing, whatever its CalibrationTypeId.
            foreach (var calibrationSet in blobContainer.Calibration)
            {
                calibrationSet.CalibrationSensorTypeId = (int)Placement.InsertRoughing;
            }

            blobContainer.Version = 4;
        }
    }
}
