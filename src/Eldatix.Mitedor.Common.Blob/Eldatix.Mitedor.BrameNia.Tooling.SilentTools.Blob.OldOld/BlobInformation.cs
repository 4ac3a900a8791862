namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

using System.Collections.Generic;
using Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Class containing information about a blob file.
/// </summary>
public class BlobInformation
{
    /// <summary>
    /// Dictionary containing the default values for blob storage types.
    /// </summary>
    public static readonly Dictionary< BlobStorageType, byte > DefaultValuesBasedOnStorageType = new Dictionary<BlobStorageType, byte>() 
    { 
        { BlobStorageType.Eeprom, 0xFF }, 
        { BlobStorageType.Flash, 0xFF } 
    };

    /// <summary>
    /// The blob storage type.
    /// </summary>
    public BlobStorageType StorageType { get; set; }
    
    /// <summary>
    /// The blob size.
    /// </summary>
    public uint         BlobSize { get; set; }
    
    /// <summary>
    /// The blob buffer size.
    /// </summary>
    public uint         BlobBufferSize { get; set; }
}
