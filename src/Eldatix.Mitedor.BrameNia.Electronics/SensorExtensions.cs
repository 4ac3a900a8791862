using System.IO;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics;

/// <summary>
/// The application settings in a sensor module's blob, and the blob written with a backup file on the host.
/// </summary>
public static class SensorExtensions
{
    /// <summary>
    /// The AES initialization vector and key derived from a text, as the snapshot and blob files are encrypted.
    /// </summary>
    public static (byte[] iv, byte[] key) GetEncryptionHash(this string encryptionKeyInput) => SnapshotStorageOperations.GetEncryptionHash(encryptionKeyInput);

    /// <summary>
    /// The name of the blob backup file of a sensor module (its GUID).
    /// </summary>
    public static string GetBlobFileName(this string sensorModuleGuid) => sensorModuleGuid + ".blob";

    public static AccelerometerAppSettings GetAccelerometerAppSettings(this IAccelerometerSource source)
        => (source as ISensorModuleType)?.BaseSensorModule.Blob.Container?.GetAccelerometerAppSettings();

    public static StrainSourceAppSettings GetStrainSourceAppSettings(this IStrainSource source)
    {
        var container = (source as ISensorModuleType)?.BaseSensorModule.Blob.Container;
        return container?.GetCommonAppSettings()?.IsCombinedAppSettings == true
            ? container.GetAppSettings<CombinedAppSettings>()?.StrainSource
            : container?.GetAppSettings<StrainSourceAppSettings>();
    }

    public static Task<int> WriteAppSettingsAsync(this IAccelerometerSource source, AccelerometerAppSettings settings, string basePath = null, string encryptionKeyInput = null)
    {
        var sensorModule = ((ISensorModuleType)source).BaseSensorModule;
        if (sensorModule.Blob.Container.GetCommonAppSettings()?.IsCombinedAppSettings == true)
        {
            var combined = sensorModule.Blob.Container.GetAppSettings<CombinedAppSettings>() ?? new CombinedAppSettings();
            combined.Accelerometer = settings;
            sensorModule.Blob.Container.SetAppSettings(combined);
        }
        else
        {
            sensorModule.Blob.Container.SetAppSettings(settings);
        }

        return sensorModule.WriteAndVerifyBlobWithBackupAsync(basePath, encryptionKeyInput);
    }

    public static Task<int> WriteAppSettingsAsync(this IStrainSource source, StrainSourceAppSettings settings, string basePath = null, string encryptionKeyInput = null)
    {
        var sensorModule = ((ISensorModuleType)source).BaseSensorModule;
        if (sensorModule.Blob.Container.GetCommonAppSettings()?.IsCombinedAppSettings == true)
        {
            var combined = sensorModule.Blob.Container.GetAppSettings<CombinedAppSettings>() ?? new CombinedAppSettings();
            combined.StrainSource = settings;
            sensorModule.Blob.Container.SetAppSettings(combined);
        }
        else
        {
            sensorModule.Blob.Container.SetAppSettings(settings);
        }

        return sensorModule.WriteAndVerifyBlobWithBackupAsync(basePath, encryptionKeyInput);
    }

    public static Task<int> WriteCommonAppSettingAsync(this ISensorModule sensorModule, CommonAppSettings settings, string basePath = null, string encryptionKeyInput = null)
    {
        sensorModule.Blob.Container.SetCommonAppSettings(settings);
        return sensorModule.WriteAndVerifyBlobWithBackupAsync(basePath, encryptionKeyInput);
    }

    /// <summary>
    /// Writes the blob to the sensor module; when that succeeds and a folder is given, also to the backup file there
    /// (length-prefixed protobuf, encrypted and under a hashed name when a key is given).
    /// </summary>
    /// <returns>0 on success, else the error of the blob write.</returns>
    public static async Task<int> WriteAndVerifyBlobWithBackupAsync(this ISensorModule sensorModule, string basePath = null, string encryptionKeyInput = null)
    {
        var result = await sensorModule.SaveBlobAsync();
        if (result != 0 || string.IsNullOrEmpty(basePath))
        {
            return result;
        }

        var fileName = sensorModule.Information.GUID.ToString().GetBlobFileName();
        if (string.IsNullOrEmpty(encryptionKeyInput))
        {
            using var fileStream = File.Create(Path.Combine(basePath, fileName));
            Serializer.SerializeWithLengthPrefix(fileStream, sensorModule.Blob.Container, PrefixStyle.Base128);
        }
        else
        {
            var (iv, key) = encryptionKeyInput.GetEncryptionHash();
            using var encryptedStream = EncryptedFile.OpenFileForWrite(Path.Combine(basePath, EncryptedFile.GenerateHashedFileName(fileName)), iv, key, FileMode.Create);
            Serializer.SerializeWithLengthPrefix(encryptedStream, sensorModule.Blob.Container, PrefixStyle.Base128);
            encryptedStream.FlushFinalBlock();
        }

        return result;
    }
}
