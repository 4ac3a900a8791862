using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Extensions;
using IO = System.IO;
using ProtoBuf;
using Eldatix.Mitedor.Common.Logging;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Object for handling settings stored on a storage chip (EEPROM or Flash)
/// </summary>
public class BlobData
{
    private byte[] unmodifiedBlobBytes;

    /// <summary>
    /// Object to contain the actual data structure of the blob.
    /// </summary>
    public BlobContainer Container { get; set; }

    /// <summary>
    /// Sets the blob with default bytes
    /// Note that if this is used to retrieve data from the chip, "SetUnmodifiedBytes"
    /// should be used instead.
    /// </summary>
    public void InitializeUnmodifiedBlobBytes()
    {
        unmodifiedBlobBytes = new byte[Information.BlobSize];
        ArrayOperations.Populate(unmodifiedBlobBytes, Information.ByteInitValue);
    }

    /// <summary>
    /// Gets the bytes that were retrieved from the last attempt to
    /// deserialize the blob that were successful.
    /// </summary>
    /// <returns></returns>
    public byte[] GetUnmodifiedBytes()
    {
        return unmodifiedBlobBytes;
    }

    /// <summary>
    /// Sets the bytes for a blob for indirect and direct manipulation by consumers.
    /// </summary>
    /// <param name="newBytes"></param>
    public void SetUnmodifiedBytes(byte[] newBytes)
    {
        unmodifiedBlobBytes = newBytes ?? throw new ArgumentNullException(nameof(newBytes));
    }

    /// <summary>
    /// Gets the current blob as bytes.
    /// </summary>
    /// <param name="padToFull">true if the blob should be padded with a given value upto the BlobSize.</param>
    /// <returns>bytes with blob written to it.</returns>
    public byte[] GetBytesEntireBlob(bool padToFull = true)
    {
        using (var outMs = new IO.MemoryStream())
        {
            ProtoBuf.Serializer.SerializeWithLengthPrefix(outMs, Container, PrefixStyle.Fixed32);

            // Is the stream shorter than the blob-size where the extra bytes have to written to,
            // this happens with Flash.
            if (padToFull && outMs.Length < Information.BlobSize)
            {
                // Setup entore block at once.
                var padding = new byte[Information.BlobSize - outMs.Length];
                // ArrayOperations.Populate implements a Span, Allocation free.
                ArrayOperations.Populate(padding, Information.ByteInitValue);
                // Write the rest of the new bytes.
                outMs.Write(padding, 0, padding.Length);
            }
            // Return the byte array.
            return outMs.ToArray();
        }
    }

    /// <summary>
    /// attempts to serialize the blob within the container
    /// and upon suceess, sets it to the current Container.
    /// </summary>
    /// <returns></returns>
    public bool TryReplaceContainer()
    {
        using (IO.MemoryStream ms = new IO.MemoryStream(unmodifiedBlobBytes))
        {
            try
            {
                Container = Serializer.DeserializeWithLengthPrefix<BlobContainer>(ms, PrefixStyle.Fixed32);
                return true;
            }
            catch (ProtoException pex)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Could not deserialize BlobContainer. {0}", pex.Message);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Gets the differences between the current Container and unmodified bytes (read from chip).
    /// Offsets are determined by Index in IndexedSubArray
    /// Bytes to be written are determined by SubArray
    /// </summary>
    /// <returns></returns>
    public List<IndexedSubArray<byte>> GetWritableBlobBytesDifferences()
    {
        List<IndexedSubArray<byte>> result = new List<IndexedSubArray<byte>>();

        var targetArray = GetBytesEntireBlob(true);
        var differences = unmodifiedBlobBytes.GetDifferences(targetArray);
        foreach (var iSubArray in differences)
        {
            // Are we smaller than the buffer size?
            if (iSubArray.SubArray.Length <= Information.BlobBufferSize)
            {
                result.Add(iSubArray);
                continue;
            }
            else
            {
                // How may times can a byte-package of BlobBufferSize fit in the current SubArray?
                // Create that number of new packages and add them.
                uint absoluteIndex = iSubArray.Index;
                uint subArrayIndex = 0;

                while (subArrayIndex < iSubArray.SubArray.Length)
                {
                    absoluteIndex = iSubArray.Index + subArrayIndex;

                    // Construct a new byte-array of max BlobBufferSize containing the remains of the original array.
                    var tempArray = new byte[System.Math.Min(Information.BlobBufferSize, iSubArray.SubArray.Length - subArrayIndex)];
                    for (int i = 0; i < tempArray.Length; i++)
                    {
                        tempArray[i] = iSubArray.SubArray[subArrayIndex++];
                    }

                    // Create a new subarraysegment and add it to the result.
                    var subArray = new IndexedSubArray<byte>
                    {
                        Index = absoluteIndex,
                        SubArray = tempArray
                    };

                    result.Add(subArray);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Gets the entire blob as a list of IndexedSubArray (writable to the chip in chunks of at most BlobBufferSize per write)
    /// </summary>
    /// <returns></returns>
    public List<IndexedSubArray<byte>> GetWritableEntireBlobBytes()
    {
        List<IndexedSubArray<byte>> result = new List<IndexedSubArray<byte>>();

        byte[] targetArray = GetBytesEntireBlob(true);
        var currentSubarray = new List<byte>((int)Information.BlobBufferSize);

        for (uint i = 0; i < targetArray.Length; i++)
        {
            if (i % Information.BlobBufferSize == 0)
            {
                if (result.Count > 0)
                {
                    var previousSubArray = result.Last();
                    if (previousSubArray != null)
                    {
                        previousSubArray.SubArray = currentSubarray.ToArray();
                        currentSubarray.Clear();
                    }
                }

                var subArray = new IndexedSubArray<byte>
                {
                    Index = i
                };

                result.Add(subArray);
            }
            currentSubarray.Add(targetArray[i]);
        }
        var lastSubArray = result.Last();
        if (lastSubArray != null)
        {
            lastSubArray.SubArray = currentSubarray.ToArray();
        }

        return result;
    }

    /// <summary>
    /// Gets the CRC16 encoded checksum of the entire blob (including empty bytes)
    /// </summary>
    /// <returns></returns>
    public ushort GetCrcEntireBlob()
    {
        return Crc16Ccitt.CalculateCrc16Ccitt(GetBytesEntireBlob(true), 0xFFFF);
    }

    /// <summary>
    /// Gets the CRC16 encoded checksum of the unmodified data in the blob (without empty bytes)
    /// </summary>
    /// <returns></returns>
    public ushort GetCrcUnmodifiedBlob()
    {
        return Crc16Ccitt.CalculateCrc16Ccitt(unmodifiedBlobBytes, 0xFFFF);
    }

    /// <summary>
    /// Gets the number of bytes written in the blob-buffer without empty bytes
    /// </summary>
    /// <returns></returns>
    public int GetBlobLength()
    {
        if (IsEmpty) { return 0; }

        return BitConverter.ToInt32(unmodifiedBlobBytes, 0);
    }

    /// <summary>
    /// Gets the ratio of bytes used in the blob-buffer.
    /// </summary>
    /// <returns></returns>
    public double GetUsedBytesRatio()
    {
        if (Information.BlobSize == 0)
        { return 1; }

        if (IsEmpty)
        { return 0; }

        return (double)GetBlobLength() / Information.BlobSize;
    }

    /// <summary>
    /// Returns true if the bytes indicates that the blob
    /// has not been written to or is empty or in some other way not containing settings.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            if (unmodifiedBlobBytes != null && unmodifiedBlobBytes.Length > 4)
            {
                // Check the blob for signs of being initialized or empty.
                // EEPROM or Flash chips might have been initialized
                // to" 255", This is very significant for the blob, as 255 in value would
                // message an invalid blob.
                byte defaultByteValue = Information.ByteInitValue;

                // Check if the start of the array contains init-bytes, if it is, no blob is on the chip.
                var startClear = unmodifiedBlobBytes.Take(4).All(byteValue => byteValue == defaultByteValue);

                if (startClear) { return true; }

                // Check if the blob is actually empty (meaning the bytes are set to 0)
                // this makes us able to check against both Flash and EEPROM
                if (BitConverter.ToInt32(unmodifiedBlobBytes, 0) == 0) { return true; }

                // Check the entire array for non-default bytes, if it contains any it is not empty.
                foreach (byte singleByte in unmodifiedBlobBytes)
                {
                    if (singleByte != defaultByteValue)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Information about the Blob
    /// </summary>
    public BlobInformation Information { get; set; } = new BlobInformation();
}
