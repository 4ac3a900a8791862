/*
 * Holds an old-format blob specification next to the bytes last read from the chip, and turns the
 * specification into bytes, chip-sized write chunks and CRC16 checksums. UnmodifiedBlobBytes holds
 * the chip image, or the fill from InitializeUnmodifiedBlobBytes. Blob holds the current
 * specification. GetWritableBlobBytesDifferences writes only the parts where the two differ, while
 * GetWritableEntireBlobBytes writes the whole padded image. The byte used for empty space is
 * looked up from Information.StorageType.
 */
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public class BlobData
    {
        public BlobInformation Information { get; set; } = new BlobInformation();

        public byte[] UnmodifiedBlobBytes { get; set; }

        public IBlobSpecification Blob { get; set; }

        /// <summary>
        /// Creates a chip image of BlobSize bytes and sets each byte to the default value for the
        /// current storage type.
        /// </summary>
        public void InitializeUnmodifiedBlobBytes()
        {
            UnmodifiedBlobBytes = new byte[Information.BlobSize];
            UnmodifiedBlobBytes.Populate(BlobInformation.DefaultValuesBasedOnStorageType[Information.StorageType]);
        }

        public byte[] GetBytesEntireBlob()
        {
            return Blob.GetBytes(Information.BlobSize, BlobInformation.DefaultValuesBasedOnStorageType[Information.StorageType]);
        }
        
        public IBlobSpecification GetBlobFromUnmodifiedBlobBytes()
        {
            // Creates a new instance of Blob's runtime type, which needs a parameterless
            // constructor, and fills it from the chip bytes. Blob itself stays unchanged.
            var newBlob = (IBlobSpecification)System.Activator.CreateInstance(Blob.GetType())!;
            newBlob.InitializeFromByteArray(UnmodifiedBlobBytes);
            return newBlob;
        }

        public List<IndexedSubArray<byte>> GetWritableBlobBytesDifferences()
        {
            var result = new List<IndexedSubArray<byte>>();

            // The comparison uses the serialized specification from Blob.GetBytes(), not the
            // padded image that GetBytesEntireBlob returns.
            var newBytes = Blob.GetBytes();
            var difference = UnmodifiedBlobBytes.GetDifferences(newBytes);

            foreach (var diff in difference)
            {
                if (diff.SubArray.Length <= Information.BlobBufferSize)
                {
                    result.Add(diff);
                }
                else
                {
                    uint index = diff.Index;
                    uint bufferCount = 0;
                    // Splits a difference longer than BlobBufferSize into chunks. bufferCount
                    // moves forward inside the copy loop, so it is both the read position and the
                    // offset of the next chunk. For example, 70 bytes at index 100 with a buffer
                    // size of 32 become chunks at 100 (32 bytes), 132 (32 bytes) and 164 (6
                    // bytes).
                    while (bufferCount < diff.SubArray.Length)
                    {
                        index = diff.Index + bufferCount;
                        var bufferChunkSize = (uint)System.Math.Min(Information.BlobBufferSize, diff.SubArray.Length - bufferCount);
                        var bufferChunk = new byte[bufferChunkSize];
                        
                        for (var i = 0; i < bufferChunk.Length; i++)
                        {
                            bufferChunk[i] = diff.SubArray[bufferCount++];
                        }
                        
                        var indexedByteArray = new IndexedSubArray<byte>
                        {
                            Index = index,
                            SubArray = bufferChunk
                        };

                        result.Add(indexedByteArray);
                    }
                }
            }

            return result;
        }

        public List<IndexedSubArray<byte>> GetWritableEntireBlobBytes()
        {
            var blobBytes = GetBytesEntireBlob();
            var result = new List<IndexedSubArray<byte>>();
            var bytes = new List<byte>((int)Information.BlobBufferSize);
            for (uint index = 0; index < blobBytes.Length; index++)
            {
                // At each multiple of BlobBufferSize, the bytes collected so far go into the
                // previous entry and a new entry begins. Example: 100 bytes with a buffer size of
                // 32 give entries at 0, 32, 64 and 96, and the last one holds 4 bytes.
                if (index % Information.BlobBufferSize == 0)
                {
                    if (result.Count > 0)
                    {
                        var lastByteArray = result.Last();
                        if (lastByteArray != null) lastByteArray.SubArray = bytes.ToArray();
                        bytes.Clear();
                    }

                    result.Add(new IndexedSubArray<byte>
                    {
                        Index = index
                    });
                }

                bytes.Add(blobBytes[index]);
            }

            // The final entry gets whatever bytes remain. If the blob is empty, result stays empty
            // and Last() throws.
            var lastByteEntry = result.Last();
            if (lastByteEntry != null) lastByteEntry.SubArray = bytes.ToArray();
            return result;
        }

        public ushort GetCrcEntireBlob()
        {
            // Computed over the full image from GetBytesEntireBlob, including the fill bytes.
            return Crc16Ccitt.CalculateCrc16Ccitt(GetBytesEntireBlob());
        }
        
        public ushort GetCrcBlob()
        {
            // Computed only over the serialized specification, without any padding.
            return Crc16Ccitt.CalculateCrc16Ccitt(Blob.GetBytes());
        }

        public ushort GetCrcUnmodifiedBlob()
        {
            return Crc16Ccitt.CalculateCrc16Ccitt(UnmodifiedBlobBytes);
        }

        public int GetBlobVersion()
        {
            // Reads the version from the raw chip bytes, not from the Blob object.
            return BlobEntryExtensions.GetBlobVersion(UnmodifiedBlobBytes);
        }
    }
}
