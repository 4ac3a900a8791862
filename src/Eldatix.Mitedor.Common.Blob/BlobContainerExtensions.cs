using System;
using System.IO;
using System.Linq;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Deserializer shortcut helpers.
/// </summary>
public static class BlobContainerExtensions
{
    #region Deserialize settings.

    /// <summary>
    /// Deserializes the CommonAppSettings from the BlobContainer given
    /// </summary>
    /// <param name="blobContainer">BlobContainer to deserialize CommonAppSettings from</param>
    /// <returns>The deserialized CommonAppSettings or null if something occurred</returns>
    public static CommonAppSettings GetCommonAppSettings(this BlobContainer blobContainer)
    {
        if (blobContainer != null && blobContainer.ApplicationCommon != null && blobContainer.ApplicationCommon.Length > 0)
        {
            try
            {
                return ProtoBuf.Serializer.Deserialize<CommonAppSettings>(new Span<byte>(blobContainer.ApplicationCommon.ToArray()));
            }
            catch (ProtoBuf.ProtoException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Could not deserialize blob: {0}.", "ApplicationCommon");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Sets the blob bytes for the application settings.
    /// </summary>
    /// <param name="blobContainer"></param>
    /// <param name="commonAppSettings"></param>
    public static void SetCommonAppSettings(this BlobContainer blobContainer, CommonAppSettings commonAppSettings)
    {
        using (var stream = new MemoryStream())
        {
            ProtoBuf.Serializer.Serialize(stream, commonAppSettings);
            blobContainer.ApplicationCommon = stream.ToArray();
        }
    }

    /// <summary>
    /// Deserializes one of the AppSettings objects from a blob in list format based on generic parameter type
    /// </summary>
    /// <typeparam name="T">Type to deserialize</typeparam>
    /// <param name="blobContainer">BlobContainer to deserialize AppSettings from</param>
    /// <returns>The deserialized AppSettings or null if something occurred</returns>
    public static T GetAppSettings<T>(this BlobContainer blobContainer)
    {
        if (blobContainer != null && blobContainer.Application != null && blobContainer.Application.Length > 0)
        {
            try
            {
                return ProtoBuf.Serializer.Deserialize<T>(new Span<byte>(blobContainer.Application.ToArray()));
            }
            catch (ProtoBuf.ProtoException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Could not deserialize blob: {0}.", "Application");
                }
            }
        }
        return default(T);
    }

    /// <summary>
    /// Deserializes the AccelerometerAppSettings: from the CombinedAppSettings where the common settings say
    /// that the application settings are combined, else from the application settings themselves.
    /// </summary>
    public static AccelerometerAppSettings GetAccelerometerAppSettings(this BlobContainer blobContainer)
    {
        return blobContainer.GetCommonAppSettings()?.IsCombinedAppSettings == true
            ? blobContainer.GetAppSettings<CombinedAppSettings>()?.Accelerometer
            : blobContainer.GetAppSettings<AccelerometerAppSettings>();
    }

    /// <summary>
    /// Sets the blob bytes for the application settings.
    /// </summary>
    /// <param name="blobContainer"></param>
    /// <param name="appSettings"></param>
    public static void SetAppSettings<T>(this BlobContainer blobContainer, T appSettings)
    {
        using (var stream = new MemoryStream())
        {
            ProtoBuf.Serializer.Serialize(stream, appSettings);
            blobContainer.Application = stream.ToArray();
        }
    }

    /// <summary>
    /// Deserializes the SensorSettings object from the given blobcontainer
    /// </summary>
    /// <typeparam name="T">SensorSettings-type, Just used for the deserializer.</typeparam>
    /// <param name="blobContainer"><see cref="BlobContainer"/> to get the deserialized object from.</param>
    /// <returns>Null if deserialization failed or the object deserialized.</returns>
    public static T GetSensorSettings<T>(this BlobContainer blobContainer)
    {
        if (blobContainer != null && blobContainer.Sensor != null && blobContainer.Sensor.Length > 0)
        {
            try
            {
                return ProtoBuf.Serializer.Deserialize<T>(new Span<byte>(blobContainer.Sensor.ToArray()));
            }
            catch (ProtoBuf.ProtoException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Could not deserialize blob: {0}.", "Sensor");
                }
            }
        }
        return default(T);
    }

    /// <summary>
    /// Sets the blobcontainer so the serialized object is inside.
    /// </summary>
    /// <typeparam name="T">Object to be able to deserialize</typeparam>
    /// <param name="blobContainer">The container to put the object into so blob is complete after this.</param>
    /// <param name="sensorSettings">Sensor settings in protobuf format.</param>
    public static void SetSensorSettings<T>(this BlobContainer blobContainer, T sensorSettings)
    {
        using (var stream = new MemoryStream())
        {
            ProtoBuf.Serializer.Serialize(stream, sensorSettings);
            blobContainer.Sensor = stream.ToArray();
        }
    }

    #endregion
}
