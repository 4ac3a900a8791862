/*
 * Protobuf-serialized record of one sensor module's firmware, hardware, identity, network and blob
 * state, plus an extension that migrates older records up to CurrentVersion. Upgrade reads
 * Version, treating null as 0, asks GetConfigUpgradeActions for a delegate for each later version
 * that has a matching private UpgradeToN method, and runs those delegates against the same
 * instance. Each step sets Version itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Extensions;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
  [ProtoContract]
  public class SensorModuleSnapshot
  {
    [ProtoMember(1, IsPacked = true)]
    public byte[] BlobBytes { get; set; }

    public int BlobBytesLength
    {
      get
      {
        return this.BlobBytes?.Length ?? 0;
      }
    }

    /// <summary>
    /// Reads the first four blob bytes as an Int32 in the machine's byte order, so 10 00 00 00
    /// gives 16 on a little-endian machine; a null blob, a blob shorter than four bytes, or any
    /// 0xFF among those four bytes yields 0.
    /// </summary>
    public int ActualBlobLength
    {
      get
      {
        if (this.BlobBytes == null)
          return 0;

        if (this.BlobBytes.Length >= 4)
        {
          if (this.BlobBytes.Take(4).Any(b => b == (byte)0xFF))
            return 0;

          var size = BitConverter.ToInt32(this.BlobBytes, 0);

          return size;
        }

        return 0;
      }
    }

    [ProtoMember(2)]
    public ushort? BlobCrc { get; set; }

    [ProtoMember(3)]
    public string FirmwareVersion { get; set; }

    [ProtoMember(4)]
    public DateTime? FirmwareBuildTime { get; set; }

    [ProtoMember(5)]
    public string HardwareVersion { get; set; }

    [ProtoMember(6)]
    public Guid? MicrocontrollerId { get; set; }

    [ProtoMember(7)]
    public string ToolId { get; set; }

    [ProtoMember(8)]
    public string ToolName { get; set; }

    [ProtoMember(9)]
    public int? ExpectedNumberOfConnectedDevices { get; set; }

    [ProtoMember(10)]
    public uint? DeviceTypeIdOld { get; set; }

    [ProtoMember(11)]
    public DateTime? TimeCreated { get; set; }

    /// <summary>
    /// A null TimeCreated gives default(DateTime) rather than null, so callers get a value even
    /// when no time was stored.
    /// </summary>
    public DateTime? TimeCreatedLocal => TimeCreated?.ToLocalTime() ?? default(DateTime);

    public string BlobBytesAsHexString => this.BlobBytes?.ToOutputString(true, " ");

    /// <summary>
    /// Gets the blob version.
    /// </summary>
    /// <returns><c>null</c> if no blob available or unable to read blob</returns>
    public int? BlobVersion
    {
      get
      {
        if (this.BlobBytes == null)
          return default;

        using var blobContainerStream = new MemoryStream(this.BlobBytes);

        try
        {
          // Expects the blob to begin with a four-byte fixed length prefix followed by a
          // BlobContainer message; a ProtoException while reading is swallowed, so the property
          // returns null.
          var blobContainer = Serializer.DeserializeWithLengthPrefix<BlobContainer>(blobContainerStream, PrefixStyle.Fixed32);
          return blobContainer?.Version;
        }
        catch (ProtoException)
        {
          // ignored and return default null
        }

        return default;
      }
    }

    [ProtoMember(12)]
    public ushort? NetworkAddress { get; set; }

    [ProtoMember(13)]
    public string DeviceTypeName { get; set; }

    [ProtoMember(14)]
    public int? CpuClockSpeed { get; set; }

    [ProtoMember(15)]
    public string DeviceTypeId { get; set; }

    /// <summary>
    /// Raising this needs a matching private static UpgradeToN method for each migration step,
    /// since the upgrade lookup finds steps only by that name.
    /// </summary>
    public const int CurrentVersion = 2;
    [ProtoMember(16)]
    public int? Version { get; set; }
  }

  /// <summary>
  /// Sensor module snapshot upgrades
  /// </summary>
  static class SensorModuleSnapshotUpgrade
  {
    /// <summary>
    /// Upgrades this instance's configuration items to the current version.
    /// </summary>
    /// <param name="snapshot">The configuration snapshot.</param>
    public static void Upgrade(this SensorModuleSnapshot snapshot)
    {
      foreach (var upgradeAction in GetConfigUpgradeActions(snapshot.Version.GetValueOrDefault()).Values)
        upgradeAction(snapshot);
    }

    /// <summary>
    /// Gets the configuration upgrade actions.
    /// </summary>
    /// <param name="versionFrom">The version from.</param>
    public static ReadOnlyDictionary<int, Action<SensorModuleSnapshot>> GetConfigUpgradeActions(int versionFrom)
    {
      BindingFlags nonPublicStatic = BindingFlags.NonPublic | BindingFlags.Static;
      Type upgradeClass = typeof(SensorModuleSnapshotUpgrade);
      var result = new Dictionary<int, Action<SensorModuleSnapshot>>();

      // For versionFrom 0 and CurrentVersion 2, this tries UpgradeTo1, finds none and skips it,
      // then adds UpgradeTo2; a versionFrom at or above CurrentVersion gives an empty dictionary.
      for (int i = versionFrom + 1; i <= SensorModuleSnapshot.CurrentVersion; i++)
      {
        var upgradeMethod = upgradeClass.GetMethod($"UpgradeTo{i}", nonPublicStatic);
        if (upgradeMethod != null)
        {
          result.Add(i, (Action<SensorModuleSnapshot>)upgradeMethod.CreateDelegate(typeof(Action<SensorModuleSnapshot>)));
        }
      }

      return new ReadOnlyDictionary<int, Action<SensorModuleSnapshot>>(result);
    }

    static void UpgradeTo2(SensorModuleSnapshot snapshot)
    {
      // Fills DeviceTypeId only when it is empty, so an existing value is kept; a null
      // DeviceTypeIdOld becomes the string "0".
      if (string.IsNullOrEmpty(snapshot.DeviceTypeId))
      {
        snapshot.DeviceTypeId = snapshot.DeviceTypeIdOld.GetValueOrDefault().ToString();
      }
      snapshot.Version = 2;
    }
  }
}
