/*
 * Upgrades stored Box1 blob data to version 4 in three steps, and each step edits the
 * BlobContainer in place and sets Version last. UpgradeTo2 splits the flat OldCalibrationValues
 * into typed CalibrationSet entries. UpgradeTo3 fills a missing placement with Tip, and UpgradeTo4
 * marks every set as InsertChamfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.BrameNia.Electronics.Box1;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlobUpgrades
{
    internal class BlobUpgradeBox1 : IBlobUpgrade<Box1Sensor>
    {
        static void UpgradeTo2(BlobContainer blobContainer)
        {
            blobContainer.Calibration = new List<CalibrationSet>();
            var dt = DateTime.UtcNow;

            // The list is split without length checks: 23 values at offset 0 become CuttingSide
            // and 3 values at offset 23 become Style. At least 26 values are needed, or GetRange
            // throws.
            List<double> firstAxisValues = blobContainer.OldCalibrationValues.GetRange(0, 23);
            // An all-zero group produces no set, so Calibration can end up empty.
            if (firstAxisValues.Any(v => v != 0.0))
            {
                blobContainer.Calibration.Add(
                    new CalibrationSet
                    {
                        CalibrationTypeId = (int)CalibrationType.CuttingSide,
                        LastModified = dt,
                        Calibration = firstAxisValues
                    });
            }
            
            List<double> secondAxisValues = blobContainer.OldCalibrationValues.GetRange(23, 3);
            if (secondAxisValues.Any(v => v != 0.0))
            {
                blobContainer.Calibration.Add(
                    new CalibrationSet
                    {
                        CalibrationTypeId = (int)CalibrationType.Style,
                        LastModified = dt,
                        Calibration = secondAxisValues
                    });
            }

            blobContainer.OldCalibrationValues = null;
            blobContainer.Version = 2;
        }

        private static void UpgradeTo3(BlobContainer blobContainer)
        {
            if (!blobContainer.SensorPlacement.HasValue)
            {
                // A placement that is already present is left unchanged.
                blobContainer.SensorPlacement = (int)Electronics.SensorPlacement.Tip;
            }
            blobContainer.Version = 3;
        }

        private static void UpgradeTo4(BlobContainer blobContainer)
        {
            // Relies on Calibration being non-null, which UpgradeTo2 ensures.
            foreach (var calibrationSet in blobContainer.Calibration)
            {
                calibrationSet.CalibrationSensorTypeId = (int)Electronics.Placement.InsertChamfer;
            }

            blobContainer.Version = 4;
        }
    }
}
