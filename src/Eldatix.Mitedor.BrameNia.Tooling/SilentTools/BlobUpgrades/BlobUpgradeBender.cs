/*
 * Upgrades stored bender blob data step by step up to version 4. Each static step edits the
 * BlobContainer in place and ends by writing its target number into Version. UpgradeTo2 must come
 * first: it replaces the flat OldCalibrationValues list with typed CalibrationSet entries, and
 * UpgradeTo4 later walks those entries. UpgradeTo3 only fills in a missing placement, and
 * UpgradeTo4 stamps one sensor type on every set.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Bender;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlobUpgrades
{
    internal class BlobUpgradeBender : IBlobUpgrade<BenderSensor>
    {
        static void UpgradeTo2(BlobContainer blobContainer)
        {
            // Any existing Calibration list is replaced, not merged.
            blobContainer.Calibration = new List<CalibrationSet>();
            // One timestamp is shared, so every set created by this step carries the same
            // LastModified.
            var dt = DateTime.UtcNow;

            // The flat list holds groups of three values. The group at offset 0 becomes
            // CuttingSide and needs at least three values, because GetRange throws otherwise.
            List<double> firstAxisValues = blobContainer.OldCalibrationValues.GetRange(0, 3);
            // A group whose values are all zero produces no set. For example, [0, 0, 0] is skipped
            // and [0, 0.2, 0] is kept.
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

            // Each later group is read only when the list extends past its offset: 3 for BackSide,
            // 6 for Style, 9 for Tip and 12 for Overhang. With nine values, Tip and Overhang are
            // left out.
            if (blobContainer.OldCalibrationValues.Count > 3)
            {
                List<double> secondAxisValues = blobContainer.OldCalibrationValues.GetRange(3, 3);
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
            }

            if (blobContainer.OldCalibrationValues.Count > 6)
            {
                List<double> thirdAxisValues = blobContainer.OldCalibrationValues.GetRange(6, 3);
                if (thirdAxisValues.Any(v => v != 0.0))
                {
                    blobContainer.Calibration.Add(
                        new CalibrationSet
                        {
                            CalibrationTypeId = (int)CalibrationType.Style,
                            LastModified = dt,
                            Calibration = thirdAxisValues
                        });
                }
            }

            if (blobContainer.OldCalibrationValues.Count > 9)
            { 
                List<double> fourthAxisValues = blobContainer.OldCalibrationValues.GetRange(9, 3);
                if (fourthAxisValues.Any(v => v != 0.0))
                {
                    blobContainer.Calibration.Add(
                        new CalibrationSet
                        {
                            CalibrationTypeId = (int)CalibrationType.Tip,
                            LastModified = dt,
                            Calibration = fourthAxisValues
                        });
                }
            }

            if (blobContainer.OldCalibrationValues.Count > 12)
            {
                List<double> fifth = blobContainer.OldCalibrationValues.GetRange(12, 3);
                if (fifth.Any(v => v != 0.0))
                {
                    blobContainer.Calibration.Add(
                        new CalibrationSet
                        {
                            CalibrationTypeId = (int)CalibrationType.Overhang,
                            LastModified = dt,
                            Calibration = fifth
                        });
                }
            }

            // After this, Calibration is the only calibration data the container holds.
            blobContainer.OldCalibrationValues = null;
            blobContainer.Version = 2;
        }

        private static void UpgradeTo3(BlobContainer blobContainer)
        {
            // An existing placement is kept, and only a missing one defaults to Holder.
            if (!blobContainer.SensorPlacement.HasValue)
            {
                blobContainer.SensorPlacement = (int)Electronics.SensorPlacement.Holder;
            }
            blobContainer.Version = 3;
        }

        private static void UpgradeTo4(BlobContainer blobContainer)
        {
            // Every set gets InsertExtended, overwriting any earlier value. An empty list leaves
            // only the version changed. A null Calibration would throw, so UpgradeTo2 has to have
            // run.
            foreach (var calibrationSet in blobContainer.Calibration)
            {
                calibrationSet.CalibrationSensorTypeId = (int)Electronics.Placement.InsertExtended;
            }

            blobContainer.Version = 4;
        }
    }
}
