/*
 * Loads firmware packages embedded in the assembly as zip resources, indexes them by compatible
 * device ID, and hands out their metadata or decrypted binaries. The static constructor runs once,
 * reads each package's metadata.json and builds the Releases lookup. Every public query then picks
 * a release from that lookup (exact version, latest, or closest higher) and reopens the embedded
 * zip on demand. Binaries are AES-decrypted with a key taken from the SHA-512 of the package's
 * metadata.json and an IV taken from the start of the recorded binary hash. firmware.bin is also
 * checked against that hash before it is returned as an in-memory stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware;

public static class FirmwareHandler
{
  /// <summary>
  /// Entry inside each package zip that holds the JSON metadata; its raw bytes also feed the
  /// decryption key in TryGetBinary.
  /// </summary>
  private const string MetadataEntryName = "metadata.json";

  /// <summary>
  /// Default entry name for the firmware image; TryGetBinary hash-checks only this entry after
  /// decryption.
  /// </summary>
  public const string BinaryEntryName = "firmware.bin";

  /// <summary>
  /// Entry name that makes TryGetSpecificBinary match on BootloaderVersion instead of the firmware
  /// version.
  /// </summary>
  public const string BootLoaderName = "bootloader.bin";

  /// <summary>
  /// Maps a compatible device ID to its releases; filled by the static constructor and only read by
  /// the other methods shown. A package that lists several device IDs appears in the list for each
  /// of them.
  /// </summary>
  private static readonly Dictionary<string, List<FirmwareReleaseInformation>> Releases;

    static FirmwareHandler()
    {
      Releases = new Dictionary<string, List<FirmwareReleaseInformation>>();

      var assembly = Assembly.GetAssembly(typeof (FirmwareHandler));
      // Only resources whose names start with this class's namespace plus ".Files." are treated as
      // packages; if the assembly lookup yields null, the loop runs over an empty array.
      foreach (var firmwareFileName in assembly?.GetManifestResourceNames().Where((string name) => name.StartsWith(typeof (FirmwareHandler).Namespace + ".Files.")) ?? Array.Empty<string>())
      {
        using var stream = assembly?.GetManifestResourceStream(firmwareFileName);
        if (stream == null)
        {
          Log.Write(LogLevel.Warning, "GetManifestResourceStream({0}) returned <NULL>", firmwareFileName);
        }
        else
        {
          using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false);

          if (archive == null)
          {
            Log.Write(LogLevel.Warning, "ZipArchive({0}) returned <NULL>", firmwareFileName);
            continue;
          }

          // A package without metadata.json is logged and skipped, so it never appears in any
          // list.
          using var metadataStream = archive.GetEntry(MetadataEntryName)?.Open();
          if (metadataStream == null)
          {
            Log.Write(LogLevel.Warning, "GetEntry({0}) returned <NULL>", MetadataEntryName);
            continue;
          }

          // Metadata that fails to parse is skipped without a log entry.
          if (TryReadMetadata(metadataStream, out var metadata))
          {
            foreach (string compatibleDeviceId in metadata.CompatibleDeviceIds)
            {
              if (Releases.TryGetValue(compatibleDeviceId, out var firmwareReleaseInformationList))
              {
                firmwareReleaseInformationList.Add(new FirmwareReleaseInformation(metadata, firmwareFileName));
                // Re-sorting after each add keeps the list in the order
                // FirmwareReleaseInformation's comparison defines, and the "latest" lookups rely
                // on that by taking the last element.
                firmwareReleaseInformationList.Sort();
              }
              else
                Releases.Add(compatibleDeviceId, new List<FirmwareReleaseInformation>(1)
                {
                  new(metadata, firmwareFileName)
                });
            }
          }
        }
      }
    }

    /// <summary>
    /// Reports the versions of all bundled releases for the device in list order, not just the
    /// newest, as a lazy projection over the shared list; an unknown ID yields an empty sequence
    /// and false.
    /// </summary>
    public static bool TryGetBundledVersions(
    string deviceTypeId,
    out IEnumerable<SemanticVersion> versions)
    {
      if (TryGetLatestReleaseInformation(deviceTypeId, out var releaseInformation))
      {
        versions = releaseInformation.Select(r => r.Version);
        return true;
      }

      versions = Array.Empty<SemanticVersion>();
      return false;
    }

    /// <summary>
    /// Builds a fresh list that pairs each release's firmware version with its bootloader version;
    /// for an unknown device ID the list is null.
    /// </summary>
    public static bool TryGetVersions(
    string deviceTypeId,
    out List<SensorFirmwareInformation> versions)
    {
      if (Releases.TryGetValue(deviceTypeId, out var releaseInformation))
      {
        versions = new List<SensorFirmwareInformation>();
        foreach (var firmwareReleaseInformation in releaseInformation)
        {
          versions.Add(new SensorFirmwareInformation()
          {
            FirmwareVersion = firmwareReleaseInformation.Version,
            BootloaderVersion = firmwareReleaseInformation.BootloaderVersion
          });
        }
        return true;
      }

      versions = null;
      return false;
    }

    /// <summary>
    /// Reads metadata from the last release in the sorted list by reopening its embedded zip;
    /// returns false if the device ID is unknown or the entry is missing or unparsable.
    /// </summary>
    public static bool TryGetLatestMetadata(
      string deviceTypeId,
      out FirmwareMetadata metadata)
    {
      if (TryGetLatestReleaseInformation(deviceTypeId, out var releaseInformation))
        return TryGetMetadata(releaseInformation.Last(), out metadata);

      metadata = null;
      return false;
    }

    public static bool TryGetSpecificMetadata(
      string deviceTypeId,
      SemanticVersion version,
      out FirmwareMetadata metadata)
    {
      if (TryGetSpecificReleaseInformation(deviceTypeId, version, out var releaseInformation))
        return TryGetMetadata(releaseInformation, out metadata);

      metadata = null;
      return false;
    }

    /// <summary>
    /// The fileName parameter selects which zip entry of the latest release is decrypted, so the
    /// same path can also return that release's bootloader.
    /// </summary>
    public static bool TryGetLatestBinary(
      string deviceTypeId,
      out Stream outputStream,
      string fileName = "firmware.bin")
    {
      if (TryGetLatestReleaseInformation(deviceTypeId, out var releaseInformation))
        return TryGetBinary(releaseInformation.Last(), out outputStream, fileName);

      outputStream = null;
      return false;
    }

    public static bool TryGetSpecificBinary(
      string deviceTypeId,
      SemanticVersion version,
      out Stream outputStream)
    {
      if (TryGetSpecificReleaseInformation(deviceTypeId, version, out var releaseInformation))
        return TryGetBinary(releaseInformation, out outputStream, BinaryEntryName);

      outputStream = null;
      return false;
    }

    /// <summary>
    /// When fileName equals BootLoaderName, the version is compared with each release's
    /// BootloaderVersion, otherwise with its firmware Version; the first match in list order wins.
    /// </summary>
    public static bool TryGetSpecificBinary(
      string deviceTypeId,
      SemanticVersion version,
      out Stream outputStream,
      string fileName)
    {
      if (Releases.TryGetValue(deviceTypeId, out var firmwareReleaseInformationList))
      {
        if (fileName == BootLoaderName)
        {
          var releaseInformation = firmwareReleaseInformationList.Where(fr => fr.BootloaderVersion == version).FirstOrDefault();
          if (releaseInformation != null)
            return TryGetBinary(releaseInformation, out outputStream, fileName);
        }
        else
        {
          var releaseInformation = firmwareReleaseInformationList.Where(fr => fr.Version == version).FirstOrDefault();
          if (releaseInformation != null)
            return TryGetBinary(releaseInformation, out outputStream, fileName);
        }
      }

      outputStream = null;
      return false;
    }

    /// <summary>
    /// Falls back to the latest release only when it is strictly newer than minimumVersion. For
    /// example, requesting 1.5 with releases 1.2 and 2.0 returns 2.0, while with only 1.2 and 1.4
    /// it returns false.
    /// </summary>
    public static bool TryGetSpecificOrLatestBinary(string deviceTypeId, SemanticVersion minimumVersion, out Stream outputStream , string fileName = BinaryEntryName)
    {
      FirmwareReleaseInformation releaseInformation;
      if (TryGetSpecificReleaseInformation(deviceTypeId, minimumVersion, out releaseInformation ))
        return TryGetBinary(releaseInformation, out outputStream, fileName);
      else if (TryGetLatestReleaseInformation(deviceTypeId, out var releaseInformationList))
      {
        // LastOrDefault covers an empty list, which is logged as a warning and returns false.
        releaseInformation = releaseInformationList.LastOrDefault();
        if (releaseInformation == null)
        {
          Log.Write(LogLevel.Warning, "No firmware release information found for device type {0} ({1}).", deviceTypeId, SensorModuleTypeIdMap.IdMap[deviceTypeId].Name);
          outputStream = null;
          return false;
        }
          Log.Write(LogLevel.Debug, "Firmware for device type {0} ({1}) version {2} not found, using latest {3} instead.", deviceTypeId, SensorModuleTypeIdMap.IdMap[deviceTypeId].Name, minimumVersion, releaseInformation.Version);
  
        if ( releaseInformation.Version > minimumVersion )
          return TryGetBinary(releaseInformation, out outputStream, fileName);   
      }


      outputStream = null;
      return false;
    }

    /// <summary>
    /// Unlike the latest fallback, this picks the lowest release at or above minimumVersion. For
    /// example, with releases 1.0, 1.2 and 2.0, asking for 1.1 returns 1.2.
    /// </summary>
    public static bool TryGetSpecificOrClosestBinary(
      string deviceTypeId,
      SemanticVersion minimumVersion,
      out Stream outputStream)
    {
      if (TryGetSpecificReleaseInformation(deviceTypeId, minimumVersion, out var releaseInformation))
        return TryGetBinary(releaseInformation, out outputStream, BinaryEntryName);
      else if (TryGetClosestReleaseInformation(deviceTypeId, minimumVersion, out releaseInformation))
      {
        Log.Write(LogLevel.Debug, "Firmware for device type {0} ({1}) version {2} not found, using closest {3} instead.", deviceTypeId, SensorModuleTypeIdMap.IdMap[deviceTypeId].Name, minimumVersion, releaseInformation.Version);
        // An equal version would already have been found by the exact lookup above, so a closest
        // match reaching this point is higher than minimumVersion.
        if (releaseInformation.Version > minimumVersion)
          return TryGetBinary(releaseInformation, out outputStream, BinaryEntryName);
      }

      outputStream = null;
      return false;
    }

    /// <summary>
    /// Public so callers can parse metadata from any stream; only JsonException is caught, and a
    /// JSON literal null also yields false.
    /// </summary>
    public static bool TryReadMetadata(Stream inputStream, out FirmwareMetadata metadata)
    {
      try
      {
        var tmpMetadata = JsonSerializer.Deserialize<FirmwareMetadata>(inputStream);
        metadata = tmpMetadata;
        return tmpMetadata != null;
      }
      catch (JsonException)
      {
        metadata = null;
        return false;
      }
    }

    /// <summary>
    /// Returns the shared list itself rather than a copy; for an unknown ID it outputs an empty
    /// list and false, so callers never receive null.
    /// </summary>
    private static bool TryGetLatestReleaseInformation(
      string deviceTypeId,
      out List<FirmwareReleaseInformation> releaseInformation)
    {
      if (Releases.TryGetValue(deviceTypeId, out var firmwareReleaseInformationList))
      {
        releaseInformation = firmwareReleaseInformationList;
        return true;
      }

      releaseInformation = new List<FirmwareReleaseInformation>();
      return false;
    }

    /// <summary>
    /// Sorts a copy so the shared list is untouched, then takes the first release whose version is
    /// at least the requested one.
    /// </summary>
    private static bool TryGetClosestReleaseInformation(
      string deviceTypeId,
      SemanticVersion version,
      out FirmwareReleaseInformation releaseInformation)
    {
      releaseInformation = null;
      if (Releases.TryGetValue(deviceTypeId, out var firmwareReleaseInformationList))
      {
        var releaseInformationList = firmwareReleaseInformationList.ToList();
        releaseInformationList.Sort();

        foreach (var firmwareReleaseInformation in releaseInformationList)
        {
          if (firmwareReleaseInformation.Version >= version)
          {
            releaseInformation = firmwareReleaseInformation;
            break;
          }
        }
        if (releaseInformation != null)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Matches the firmware version exactly; bootloader versions are not considered here.
    /// </summary>
    private static bool TryGetSpecificReleaseInformation(
      string deviceTypeId,
      SemanticVersion version,
      out FirmwareReleaseInformation releaseInformation)
    {
      if (Releases.TryGetValue(deviceTypeId, out var firmwareReleaseInformationList))
      {
        var firmwareReleaseInformation = firmwareReleaseInformationList.Where(firmwareInfo => firmwareInfo.Version == version).FirstOrDefault();
        if (firmwareReleaseInformation != null)
        {
          releaseInformation = firmwareReleaseInformation;
          return true;
        }
      }

      releaseInformation = null;
      return false;
    }

    /// <summary>
    /// Opens the embedded resource again on each call, so metadata is reread rather than taken from
    /// the startup index.
    /// </summary>
    private static bool TryGetMetadata(
      FirmwareReleaseInformation releaseInformation,
      out FirmwareMetadata metadata)
    {
      using Stream stream = GetResourceStream(releaseInformation.FileName);
      using ZipArchive zipArchive = new ZipArchive(stream, ZipArchiveMode.Read);
      ZipArchiveEntry entry = zipArchive.GetEntry("metadata.json");
      if (entry != null)
      {
        using Stream inputStream = entry.Open();
        return TryReadMetadata(inputStream, out metadata);
      }

      metadata = null;
      return false;
    }

    private static bool TryGetBinary(
      FirmwareReleaseInformation releaseInformation,
      out Stream outputStream,
      string fileName = BinaryEntryName)
    {
      // The metadata must load first because it supplies the expected hash and, through its raw
      // bytes, the key.
      if (TryGetMetadata(releaseInformation, out var metadata))
      {
        byte[] iv;
        try
        {
          byte[] binaryHash = HexStringToByteArray(metadata.BinaryHash);
          // The IV is the first 16 bytes of the 64-byte expected SHA-512 hash; a hash string that
          // isn't 128 hex characters makes the whole call return false.
          iv = binaryHash.SubArray<byte>(0, 16);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
          outputStream = null;
          return false;
        }

        using Stream stream = GetResourceStream(releaseInformation.FileName);
        using ZipArchive zipArchive = new ZipArchive(stream, ZipArchiveMode.Read);
        using SHA512 sha512 = SHA512.Create();
        ZipArchiveEntry metadataEntry = zipArchive.GetEntry("metadata.json");
        ZipArchiveEntry binaryEntry = zipArchive.GetEntry(fileName);
        if (metadataEntry != null && binaryEntry != null)
        {
          byte[] key;
          using (Stream inputStream = metadataEntry.Open())
            key = sha512.ComputeHash(inputStream).SubArray<byte>(0, 32);

          using Aes aes = Aes.Create();
          {
            using var decryptor = aes.CreateDecryptor(key, iv);

            // Only firmware.bin gets this integrity pass. It decrypts the entry once just to hash
            // it, and a length or byte mismatch with BinaryHash returns false before any data is
            // handed out.
            if (fileName == BinaryEntryName)
            {
              // Check first
              using Stream inputStream = binaryEntry.Open();
              using var cryptStream = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read);
              
              
              var hash = sha512.ComputeHash(cryptStream);
              var firmwareHashByteArray = HexStringToByteArray(metadata.BinaryHash);
              if (hash.Length == firmwareHashByteArray.Length)
              {
                for (var i = 0; i < hash.Length; i++)
                {
                  if (hash[i] != firmwareHashByteArray[i])
                  {
                    outputStream = null;
                    return false;
                  }
                }
              }
              else
              {
                outputStream = null;
                return false;
              }
            }

            using Stream inputStream2 = binaryEntry.Open();
            using (var cryptoStream = new CryptoStream(inputStream2, decryptor, CryptoStreamMode.Read))
            {
              // The decrypted image is buffered fully in memory and rewound to position 0; the
              // caller owns the returned stream and must dispose it.
              var memStream = new MemoryStream();
              cryptoStream.CopyTo(memStream);
              memStream.Seek(0, SeekOrigin.Begin);
              outputStream = memStream;
              return outputStream != null;
            }
          }
        }
      }

      outputStream = null;
      return false;
    }

    /// <summary>
    /// Resolves resource names captured at startup against this assembly; a name that isn't found
    /// gives null.
    /// </summary>
    private static Stream GetResourceStream(string filePath)
    {
      Assembly executingAssembly = typeof (FirmwareHandler).Assembly;
      return executingAssembly.GetManifestResourceStream(filePath);
    }

    private static byte[] HexStringToByteArray(string hex)
    {
      // Requires exactly 128 hex characters, the text form of a 64-byte SHA-512 hash; a non-hex
      // pair makes Convert.ToByte throw FormatException, which TryGetBinary catches.
      if (hex.Length != 128)
        throw new ArgumentException("Hex string must be 128 characters long", nameof (hex));
      byte[] bytes = new byte[64];
      for (int index = 0; index < bytes.Length; ++index)
        bytes[index] = Convert.ToByte(hex.Substring(index * 2, 2), 16);
      return bytes;
    }
}
