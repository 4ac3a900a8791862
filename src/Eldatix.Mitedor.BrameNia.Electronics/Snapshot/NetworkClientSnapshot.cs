/*
 * Holds a network client's snapshot as a protobuf contract and brings older snapshots up to the
 * current version. Upgrade uses reflection to find each non-public static method named UpgradeTo
 * plus a version number above the stored one, up to CurrentVersion. It runs those steps and then
 * calls Upgrade on each contained sensor module snapshot. A missing Version counts as 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
  [ProtoContract]
  public class NetworkClientSnapshot
  {
    [ProtoMember(1)]
    public List<SensorModuleSnapshot> SensorModuleSnapshots { get; set; }

    [ProtoMember(2)]
    public DateTime? TimeCreated { get; set; }

    [ProtoMember(3)]
    public List<NetworkTreeSnapshotNode> NetworkTree { get; set; }

    /// <summary>
    /// Raising this constant makes GetConfigUpgradeActions look for a matching UpgradeToN method; a
    /// version with no such method is skipped silently.
    /// </summary>
    public const int CurrentVersion = 2;
    [ProtoMember(4)]
    public int? Version { get; set; }
  }

  static class NetworkClientSnapshotUpgrade
  {
    /// <summary>
    /// Upgrades this instance's configuration items to the current version.
    /// </summary>
    /// <param name="snapshot">The configuration snapshot.</param>
    public static void Upgrade(this NetworkClientSnapshot snapshot)
    {
      // Example: a stored Version of 1 tries only UpgradeTo2, while a null Version tries every
      // step from 1 to CurrentVersion.
      foreach (var upgradeAction in GetConfigUpgradeActions(snapshot.Version.GetValueOrDefault()).Values)
        upgradeAction(snapshot);

      // The module loop runs even when no client-level step did, and it is skipped when the list
      // is null.
      if (snapshot.SensorModuleSnapshots != null)
      foreach (var sensorModuleSnapshot in snapshot.SensorModuleSnapshots)
      {
        sensorModuleSnapshot.Upgrade();
      }
    }

    /// <summary>
    /// Gets the configuration upgrade actions.
    /// </summary>
    /// <param name="versionFrom">The version from.</param>
    public static ReadOnlyDictionary<int, Action<NetworkClientSnapshot>> GetConfigUpgradeActions(int versionFrom)
    {
      BindingFlags nonPublicStatic = BindingFlags.NonPublic | BindingFlags.Static;
      Type upgradeClass = typeof(NetworkClientSnapshotUpgrade);
      var result = new Dictionary<int, Action<NetworkClientSnapshot>>();
      
      for (int i = versionFrom + 1; i <= NetworkClientSnapshot.CurrentVersion; i++)
      {
        // A found method must take one NetworkClientSnapshot and return void, or CreateDelegate
        // throws.
        var upgradeMethod = upgradeClass.GetMethod($"UpgradeTo{i}", nonPublicStatic);
        if (upgradeMethod != null)
        {
          result.Add(i, (Action<NetworkClientSnapshot>)upgradeMethod.CreateDelegate(typeof(Action<NetworkClientSnapshot>)));
        }
      }

      return new ReadOnlyDictionary<int, Action<NetworkClientSnapshot>>(result);
    }

    /// <summary>
    /// Upgrade itself never writes Version, so each step must set it, as this one does.
    /// </summary>
    static void UpgradeTo2(NetworkClientSnapshot snapshot)
    {
      snapshot.Version = 2;
    }
  }
}
