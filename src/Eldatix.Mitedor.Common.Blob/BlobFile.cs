using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Serialised, stored blob files to copy from/file storage
/// </summary>
public class BlobFile
{
    /// <summary>
    /// data decscribing the current object. the metadata.
    /// </summary>
    public BlobFileMetadata Metadata { get; set; }

    /// <summary>
    /// Reads the metadata about the blob from the given stream
    /// </summary>
    /// <param name="inputStream"></param>
    public void ReadFromStream(Stream inputStream)
    {
        Metadata = ReadMetadataFromStream(inputStream);

        if (!string.IsNullOrEmpty(Metadata.BlobSpecificationClassName))
        {
            try
            {
                TypeInfo protoBufSerializerInfo = typeof(ProtoBuf.Serializer).GetTypeInfo();
                const string methodName = "DeserializeWithLengthPrefix";
                Type blobType = Type.GetType(Metadata.BlobSpecificationClassName, true);
                var deserializeWithLengthPrefixMethodInfo =
                    protoBufSerializerInfo.DeclaredMethods.Where(m => m.Name == methodName).First()
                        .MakeGenericMethod(blobType);
            }
            catch (Exception e)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Could not find type when reading blob from file: {0}", Metadata.BlobSpecificationClassName);
                    Log.Write(LogLevel.Error, "EXCEPTION: {0}", e.Message);
                    Log.Write(LogLevel.Error, "STACKTRACE: {0}", e.StackTrace);
                }
            }
        }
    }

    /// <summary>
    /// Reads the metadata from a given Stream.
    /// </summary>
    /// <param name="inputStream"></param>
    /// <returns></returns>
    public static BlobFileMetadata ReadMetadataFromStream(Stream inputStream)
    {
        return ProtoBuf.Serializer.DeserializeWithLengthPrefix<BlobFileMetadata>(inputStream, ProtoBuf.PrefixStyle.Fixed32);
    }

    /// <summary>
    /// Writes the metadata about the blob into the given stream
    /// </summary>
    /// <param name="outputStream"></param>
    public void WriteToStream(Stream outputStream)
    {
    }

    /// <summary>
    /// Creates an instance from the given stream
    /// </summary>
    /// <param name="inputStream"></param>
    /// <returns></returns>
    public static BlobFile CreateFromStream(Stream inputStream)
    {
        BlobFile blobFile = new BlobFile();
        blobFile.ReadFromStream(inputStream);

        return blobFile;
    }

    /// <summary>
    /// Reads the metadata for the binary file as gzipped(will be unzipped)
    /// </summary>
    /// <param name="inputStream"></param>
    public void ReadFromCompressedStream(Stream inputStream)
    {
        using (var gzStream = new GZipStream(inputStream, CompressionMode.Decompress))
        {
            ReadFromStream(gzStream);
        }
    }


    /// <summary>
    /// Writes the metadata for this object to the given stream gzipped.
    /// </summary>
    /// <param name="outputStream"></param>
    public void WriteToCompressedStream(Stream outputStream)
    {
        using (var gzStream = new GZipStream(outputStream, CompressionLevel.Optimal))
        {
            WriteToStream(gzStream);
        }
    }

    /// <summary>
    /// Creates an instance of the class from an binary stream where the content is considered to be zipped
    /// </summary>
    /// <param name="inputStream"></param>
    /// <returns></returns>
    public static BlobFile CreateFromCompressedStream(Stream inputStream)
    {
        BlobFile blobFile = new BlobFile();
        blobFile.ReadFromCompressedStream(inputStream);

        return blobFile;
    }

    /// <summary>
    /// Reads the metadata about the blob from the given compressed stream.
    /// </summary>
    /// <param name="inputStream">Stream which stores a compressed version of the file.</param>
    public static BlobFileMetadata ReadMetadataFromCompressedStream(Stream inputStream)
    {
        using (var gzStream = new GZipStream(inputStream, CompressionMode.Decompress))
        {
            return ReadMetadataFromStream(gzStream);
        }
    }
}
