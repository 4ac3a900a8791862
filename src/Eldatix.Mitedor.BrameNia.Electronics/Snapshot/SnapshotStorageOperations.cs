/*
 * Saves and loads network client and sensor module snapshots as protobuf data preceded by a fixed
 * 4-byte length. Each kind can be stored as a plain file or encrypted through EncryptedFile under
 * a hashed file name. The encrypted paths derive an IV and key from a passphrase with SHA-512.
 * They buffer the decrypted file in memory and hand it to the same stream readers the plain paths
 * use. Those readers try the length-prefixed form first, fall back to a bare message, and then run
 * Upgrade. Writers delete any existing file first and then write the serialized bytes in one call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
  public static class SnapshotStorageOperations
  {
    /// <summary>
    /// The read and write paths rely on the same input always yielding the same pair. Appending
    /// different suffixes gives the IV and the key separate SHA-512 digests.
    /// </summary>
    internal static (byte[] iv, byte[] key) GetEncryptionHash(string encryptionKeyInput)
    {
      byte[] encryptionKey;
      byte[] encryptionIV;

      using (var sha512 = SHA512.Create())
      {
        encryptionIV = sha512.ComputeHash(Encoding.ASCII.GetBytes(encryptionKeyInput + "iv"));
        encryptionKey = sha512.ComputeHash(Encoding.ASCII.GetBytes(encryptionKeyInput + "key"));
      }

      byte[] actualKey = encryptionKey.Take(32).ToArray(); // 256Bit key
      // 128 / 8 keeps 16 of the IV digest's 64 bytes.
      byte[] actualIv = encryptionIV.Take(128 / 8).ToArray();

      return (actualIv, actualKey);
    }

    /// <summary>
    /// The GUID in hyphenated D form plus .elsnapsm is passed through GenerateHashedFileName rather
    /// than used directly as in GetSensorModuleSnapshotFilePath.
    /// </summary>
    static string GetHashedSensorModuleSnapshotFilePath(string basePath, Guid guid)
    {
      var snapshotFileName = guid.ToString("D") + ".elsnapsm";
      var snapshotFilePath = Path.Combine(basePath, EncryptedFile.GenerateHashedFileName(snapshotFileName));
      return snapshotFilePath;
    }

    /// <summary>
    /// Returns null when no file exists for the GUID. Otherwise it decrypts the whole file into a
    /// MemoryStream, which gives the stream reader a seekable source it can rewind for its
    /// fallback.
    /// </summary>
    public static async Task<SensorModuleSnapshot> ReadEncryptedSensorModuleSnapshotFromFileAsync(string basePath, Guid guid, string encryptionKeyInput)
    {
      var (iv, key) = GetEncryptionHash(encryptionKeyInput);

      var snapshotFilePath = GetHashedSensorModuleSnapshotFilePath(basePath, guid);

      if (File.Exists(snapshotFilePath))
      {
        using (var encryptedStream = EncryptedFile.ReadFile(snapshotFilePath, iv, key))
        using (var reader = new MemoryStream())
        {
          byte[] byteBuffer = new byte[16384];
          int readNumberOfBytes;

          // Read from stream until stream finished.
          while ((readNumberOfBytes = await encryptedStream.ReadAsync(byteBuffer, 0, byteBuffer.Length)) > 0)
          {
            reader.Write(byteBuffer, 0, readNumberOfBytes);
          }
          // Without rewinding, deserialization would start at the end of the copied data.
          reader.Seek(0, SeekOrigin.Begin);
          return ReadSensorModuleSnapshotFromStream(reader);
        }
      }

      return null;
    }

    public static async Task WriteEncryptedSensorModuleSnapshotToFileAsync(string basePath, SensorModuleSnapshot sensorModuleSnapshot, string encryptionKeyInput)
    {
      var (iv, key) = GetEncryptionHash(encryptionKeyInput);

      // Every snapshot without a MicrocontrollerId maps to the same default GUID and therefore to
      // the same file.
      var snapshotFilePath = GetHashedSensorModuleSnapshotFilePath(basePath, sensorModuleSnapshot.MicrocontrollerId.GetValueOrDefault());

      if (File.Exists(snapshotFilePath))
      {
        File.Delete(snapshotFilePath);
      }

      using (var memoryStream = new MemoryStream())
      {
        // Serializing into memory first lets the encrypted stream receive the full byte array,
        // length prefix included, in one write.
        Serializer.SerializeWithLengthPrefix(memoryStream, sensorModuleSnapshot, PrefixStyle.Fixed32);
        var byteBuffer = memoryStream.ToArray();

        using (var encryptedStream = EncryptedFile.OpenFileForWrite(snapshotFilePath, iv, key, FileMode.Create))
        {
          await encryptedStream.WriteAsync(byteBuffer, 0, byteBuffer.Length);
          // Called once, after the only write, so the encrypted output's last block is completed
          // before disposal.
          encryptedStream.FlushFinalBlock();
        }
      }
    }

    /// <summary>
    /// The identifier is used as given; only the combined name is hashed.
    /// </summary>
    static string GetHashedNetworkClientSnapshotFilePath(string basePath, string identifier)
    {
      var snapshotFileName = identifier + ".elsnap";
      var snapshotFilePath = Path.Combine(basePath, EncryptedFile.GenerateHashedFileName(snapshotFileName));
      return snapshotFilePath;
    }

    /// <summary>
    /// Follows the same flow as the encrypted sensor module reader, keyed by a string instead of a
    /// GUID, and returns null when the file is absent.
    /// </summary>
    public static async Task<NetworkClientSnapshot> ReadEncryptedNetworkClientSnapshotFromFileAsync(string basePath, string identifier, string encryptionKeyInput)
    {
      var (iv, key) = GetEncryptionHash(encryptionKeyInput);

      var snapshotFilePath = GetHashedNetworkClientSnapshotFilePath(basePath, identifier);

      if (File.Exists(snapshotFilePath))
      {
        using (var encryptedStream = EncryptedFile.ReadFile(snapshotFilePath, iv, key))
        using (var reader = new MemoryStream())
        {
          byte[] byteBuffer = new byte[16384];
          int readNumberOfBytes;

          // Read from stream until stream finished.
          while ((readNumberOfBytes = await encryptedStream.ReadAsync(byteBuffer, 0, byteBuffer.Length)) > 0)
          {
            reader.Write(byteBuffer, 0, readNumberOfBytes);
          }
          reader.Seek(0, SeekOrigin.Begin);
          return ReadNetworkClientSnapshotFromStream(reader);
        }
      }

      return null;
    }

    /// <summary>
    /// Mirrors the encrypted sensor module writer, but the file name comes from identifier rather
    /// than from the snapshot.
    /// </summary>
    public static async Task WriteEncryptedNetworkClientSnapshotToFileAsync(string basePath, string identifier, NetworkClientSnapshot networkClientSnapshot, string encryptionKeyInput)
    {
      var (iv, key) = GetEncryptionHash(encryptionKeyInput);

      var snapshotFilePath = GetHashedNetworkClientSnapshotFilePath(basePath, identifier);

      if (File.Exists(snapshotFilePath))
      {
        File.Delete(snapshotFilePath);
      }

      using (var memoryStream = new MemoryStream())
      {
        Serializer.SerializeWithLengthPrefix(memoryStream, networkClientSnapshot, PrefixStyle.Fixed32);
        var byteBuffer = memoryStream.ToArray();

        using (var encryptedStream = EncryptedFile.OpenFileForWrite(snapshotFilePath, iv, key, FileMode.Create))
        {
          await encryptedStream.WriteAsync(byteBuffer, 0, byteBuffer.Length);
          encryptedStream.FlushFinalBlock();
        }
      }
    }

    /// <summary>
    /// The client snapshot is written only when identifier is non-empty, but each module snapshot
    /// is always written to its own GUID-named file, one after another. SensorModuleSnapshots must
    /// be non-null here, since this loop does not check it as Upgrade does.
    /// </summary>
    public static async Task WriteEncryptedSnapshotsToFileAsync(string basePath, string identifier, NetworkClientSnapshot networkClientSnapshot, string encryptionKeyInput)
    {
      if (!string.IsNullOrEmpty(identifier))
      {
        await WriteEncryptedNetworkClientSnapshotToFileAsync(basePath, identifier, networkClientSnapshot, encryptionKeyInput);
      }

      foreach (var sensorModuleSnapshot in networkClientSnapshot.SensorModuleSnapshots)
      {
        await WriteEncryptedSensorModuleSnapshotToFileAsync(basePath, sensorModuleSnapshot, encryptionKeyInput);
      }
    }

    /// <summary>
    /// Builds the unhashed name: the GUID in D form plus .elsnapsm, placed directly under basePath.
    /// </summary>
    static string GetSensorModuleSnapshotFilePath(string basePath, Guid guid)
    {
      var snapshotFileName = guid.ToString("D") + ".elsnapsm";
      var snapshotFilePath = Path.Combine(basePath, snapshotFileName);
      return snapshotFilePath;
    }

    public static Task<SensorModuleSnapshot> ReadSensorModuleSnapshotFromFileAsync(string basePath, Guid guid)
    {
      var snapshotFilePath = GetSensorModuleSnapshotFilePath(basePath, guid);

      return ReadSensorModuleSnapshotFromFileAsync(snapshotFilePath);
    }

    /// <summary>
    /// Returns null when the file is missing. The whole file is copied into memory so the stream
    /// reader can rewind it.
    /// </summary>
    public static async Task<SensorModuleSnapshot> ReadSensorModuleSnapshotFromFileAsync(string snapshotFilePath)
    {
      if (File.Exists(snapshotFilePath))
      {
        using (FileStream fileStream = File.OpenRead(snapshotFilePath))
        using (MemoryStream reader = new MemoryStream())
        {
          byte[] byteBuffer = new byte[16384];
          int readNumberOfBytes;

          // Read from file stream until stream finished.
          while ((readNumberOfBytes = await fileStream.ReadAsync(byteBuffer, 0, byteBuffer.Length)) > 0)
          {
            reader.Write(byteBuffer, 0, readNumberOfBytes);
          }
          reader.Seek(0, SeekOrigin.Begin);
          return ReadSensorModuleSnapshotFromStream(reader);
        }
      }

      return null;
    }

    /// <summary>
    /// Makes two attempts. A ProtoException, an OverflowException or a null result from the
    /// length-prefixed read triggers a second, unprefixed read of the whole stream, so data written
    /// without the prefix still loads. A ProtoException in the second read leaves null as the
    /// result, while any other exception propagates to the caller.
    /// </summary>
    public static SensorModuleSnapshot ReadSensorModuleSnapshotFromStream(Stream snapshotStream)
    {
      SensorModuleSnapshot sensorModuleSnapshot = null;

      var failed = false;
      try
      {
        sensorModuleSnapshot =
          Serializer.DeserializeWithLengthPrefix<SensorModuleSnapshot>(snapshotStream, PrefixStyle.Fixed32);
      }
      catch (ProtoException)
      {
        failed = true;
      }
      catch (OverflowException)
      {
        failed = true;
      }

      if (failed || (sensorModuleSnapshot == null))
      {
        try
        {
          // Requires a seekable stream, because the first attempt may already have consumed bytes.
          snapshotStream.Position = 0;
          sensorModuleSnapshot =
            Serializer.Deserialize<SensorModuleSnapshot>(snapshotStream);
        }
        catch (ProtoException)
        {       
        }    
      }

      // Upgrade runs whichever form was decoded; a null result is returned without it.
      sensorModuleSnapshot?.Upgrade();

      return sensorModuleSnapshot;
    }

    /// <summary>
    /// When isAutoGenerateFileName is false, basePath is the full file path. When it is true,
    /// basePath is a directory and the file name comes from MicrocontrollerId.
    /// </summary>
    public static Task WriteSensorModuleSnapshotToFileAsync(string basePath, SensorModuleSnapshot sensorModuleSnapshot, bool isAutoGenerateFileName = false)
    {
      string snapshotFilePath = basePath;
      if (isAutoGenerateFileName)
      {
        snapshotFilePath = GetSensorModuleSnapshotFilePath(basePath, sensorModuleSnapshot.MicrocontrollerId.GetValueOrDefault());
      }
      return WriteSensorModuleSnapshotToFileAsync(snapshotFilePath, sensorModuleSnapshot);
    }

    /// <summary>
    /// The existing file is removed before File.Create, and the stream is disposed after the single
    /// write.
    /// </summary>
    public static async Task WriteSensorModuleSnapshotToFileAsync(string snapshotFilePath, SensorModuleSnapshot sensorModuleSnapshot)
    {
      if (File.Exists(snapshotFilePath))
      {
        File.Delete(snapshotFilePath);
      }

      using (var fileStream = File.Create(snapshotFilePath))
      {
        await WriteSensorModuleSnapshotToStreamAsync(fileStream, sensorModuleSnapshot);
      }
    }

    /// <summary>
    /// Buffers the length-prefixed serialization and writes it in one call; the target stream is
    /// neither flushed nor disposed here.
    /// </summary>
    public static async Task WriteSensorModuleSnapshotToStreamAsync(Stream snapshotStream, SensorModuleSnapshot sensorModuleSnapshot)
    {
      using (var memoryStream = new MemoryStream())
      {
        Serializer.SerializeWithLengthPrefix(memoryStream, sensorModuleSnapshot, PrefixStyle.Fixed32);
        var byteBuffer = memoryStream.ToArray();

        await snapshotStream.WriteAsync(byteBuffer, 0, byteBuffer.Length);
      }
    }

    /// <summary>
    /// Builds the unhashed counterpart: identifier plus .elsnap under basePath.
    /// </summary>
    static string GetNetworkClientSnapshotFilePath(string basePath, string identifier)
    {
      var snapshotFileName = identifier + ".elsnap";
      var snapshotFilePath = Path.Combine(basePath, snapshotFileName);
      return snapshotFilePath;
    }

    public static Task<NetworkClientSnapshot> ReadNetworkClientSnapshotFromFileAsync(string basePath, string identifier)
    {
      var snapshotFilePath = GetNetworkClientSnapshotFilePath(basePath, identifier);

      return ReadNetworkClientSnapshotFromFileAsync(snapshotFilePath);
    }

    /// <summary>
    /// Returns null when the file is missing, otherwise it buffers the file in memory for the
    /// rewinding reader.
    /// </summary>
    public static async Task<NetworkClientSnapshot> ReadNetworkClientSnapshotFromFileAsync(string snapshotFilePath)
    {
      if (File.Exists(snapshotFilePath))
      {
        using (FileStream fileStream = File.OpenRead(snapshotFilePath))
        using (MemoryStream reader = new MemoryStream())
        {
          byte[] byteBuffer = new byte[16384];
          int readNumberOfBytes;

          // Read from file stream until stream finished.
          while ((readNumberOfBytes = await fileStream.ReadAsync(byteBuffer, 0, byteBuffer.Length)) > 0)
          {
            reader.Write(byteBuffer, 0, readNumberOfBytes);
          }
          reader.Seek(0, SeekOrigin.Begin);
          return ReadNetworkClientSnapshotFromStream(reader);
        }
      }

      return null;
    }

    /// <summary>
    /// Uses the same two-step decode as ReadSensorModuleSnapshotFromStream. Its Upgrade call also
    /// upgrades each contained module snapshot.
    /// </summary>
    public static NetworkClientSnapshot ReadNetworkClientSnapshotFromStream(Stream snapshotStream)
    {
      NetworkClientSnapshot networkClientSnapshot = null;

      var failed = false;
      try
      {
        networkClientSnapshot =
          Serializer.DeserializeWithLengthPrefix<NetworkClientSnapshot>(snapshotStream, PrefixStyle.Fixed32);
      }
      catch (ProtoException)
      {
        failed = true;
      }
      catch (OverflowException)
      {
        failed = true;
      }

      if (failed || (networkClientSnapshot == null))
      {
        try
        {
          snapshotStream.Position = 0;
          networkClientSnapshot =
            Serializer.Deserialize<NetworkClientSnapshot>(snapshotStream);
        }
        catch (ProtoException)
        {
        }
      }

      networkClientSnapshot?.Upgrade();

      return networkClientSnapshot;
    }

    /// <summary>
    /// Identifier is ignored unless isAutoGenerateFileName is true; otherwise basePath must already
    /// be the full file path.
    /// </summary>
    public static Task WriteNetworkClientSnapshotToFileAsync(string basePath, string identifier, NetworkClientSnapshot networkClientSnapshot, bool isAutoGenerateFileName = false)
    {
      string snapshotFilePath = basePath;
      if (isAutoGenerateFileName)
      {
        snapshotFilePath = GetNetworkClientSnapshotFilePath(basePath, identifier);
      }
      return WriteNetworkClientSnapshotToFileAsync(snapshotFilePath, networkClientSnapshot);
    }

    public static async Task WriteNetworkClientSnapshotToFileAsync(string snapshotFilePath, NetworkClientSnapshot networkClientSnapshot)
    {
      if (File.Exists(snapshotFilePath))
      {
        File.Delete(snapshotFilePath);
      }

      using (var fileStream = File.Create(snapshotFilePath))
      {
        await WriteNetworkClientSnapshotToStreamAsync(fileStream, networkClientSnapshot);
      }
    }

    /// <summary>
    /// Produces the length-prefixed layout that ReadNetworkClientSnapshotFromStream tries first.
    /// </summary>
    public static async Task WriteNetworkClientSnapshotToStreamAsync(Stream snapshotStream, NetworkClientSnapshot networkClientSnapshot)
    {
      using (var memoryStream = new MemoryStream())
      {
        Serializer.SerializeWithLengthPrefix(memoryStream, networkClientSnapshot, PrefixStyle.Fixed32);
        var byteBuffer = memoryStream.ToArray();

        await snapshotStream.WriteAsync(byteBuffer, 0, byteBuffer.Length);
      }
    }

  }
}
