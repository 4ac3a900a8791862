namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// The chip the blob is stored on, as the device reports it (one byte) in its blob information.
/// </summary>
public enum BlobStorageType : byte
{
    Eeprom,
    Flash
}
