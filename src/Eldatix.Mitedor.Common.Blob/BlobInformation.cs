namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// A collection of information regarding the Blob and its physical nature. 
/// These members are derived from whichever <see cref="IMicroPeripheral"/> has been loaded and what <see cref="Hardware.SensorConfigration"/> is used.
/// Set this in your Business Logic when a sensor has been selected, repopulate it when loading from chip to get the correct values.
/// </summary>
public class BlobInformation
{
    /// <summary>
    /// The general storage the blob is stored in on the chip and against which rules the BlobContainer is to be adhered to.
    /// </summary>
    public BlobStorageType StorageType { get; set; }
    /// <summary>
    /// The maximum number of usable bytes for the blob which should not be exceeded during operation.
    /// </summary>
    public uint BlobSize { get; set; }
    /// <summary>
    /// The bufferlenght used when transporting bytes to and from the chip.
    /// </summary>
    public uint BlobBufferSize { get; set; }
    /// <summary>
    /// The byte the chips are filled with when they are empty.
    /// </summary>
    public byte ByteInitValue
    {
        get
        {
            switch (StorageType)
            {
                case BlobStorageType.Eeprom:
                    return 255;
                case BlobStorageType.Flash:
                    return 255;
                default: return 0;
            }
        }
    }

    /// <inheritdoc/>
    public override string ToString() => $"StorageType:{StorageType}, Size:{BlobSize}, BufferSize:{BlobBufferSize}";
}
