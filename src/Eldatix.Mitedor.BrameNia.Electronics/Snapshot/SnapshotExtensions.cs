/*
 * Picks the snapshot for a sensor module, first by matching microcontroller GUID, otherwise by the
 * first snapshot whose DeviceTypeId is a key in the module's compatible devices; returns null when
 * neither matches.
 */
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
  public static class SnapshotExtensions
  {
    public static SensorModuleSnapshot GetSensorModuleSnapshot(this NetworkClientSnapshot networkClientSnapshot, ISensorModule sensorModule)
    {
      var networkRemoteModuleSnapshot =
        networkClientSnapshot.SensorModuleSnapshots.Where(ralbeto => ralbeto.MicrocontrollerId == sensorModule.Information.GUID).FirstOrDefault();

      if (networkRemoteModuleSnapshot == null)
      {
        networkRemoteModuleSnapshot =
          networkClientSnapshot.SensorModuleSnapshots.Where(ralbeto => sensorModule.SpecificSensorModule.CompatibleDevices.ContainsKey(ralbeto.DeviceTypeId)).FirstOrDefault();
      }

      return networkRemoteModuleSnapshot;
    }
  }
}
