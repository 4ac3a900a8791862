namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;




/// <summary>
/// Class representing a blobfile. A blobfile contains static tool data specified by the blob specification.
/// 
/// Has methods that make it easy to read from and write to a stream.
/// </summary>
public class BlobFile
{	
	/// <summary>
	/// The device address the device uses.
	/// </summary>
	public ushort DeviceAddress { get; set; }
	
	/// <summary>
	/// The date of when the blob file was stored.
	/// </summary>
	public DateTime StoredDateTime { get; set; }
	
	/// <summary>
	/// The tool id of the device.
	/// </summary>
	public string ToolId { get; set; }
	
	/// <summary>
	/// List of the blob entries in this blob file.
	/// </summary>
	public List<IBlobEntry> BlobEntries { get; set; }

    /// <summary>
    /// Reads this BlobFile from an input stream.
    /// </summary>
    /// <param name="inputStream">The input stream to read from.</param>
    public void ReadFromStream(Stream inputStream)
	{
        using (BlobReader blobReader = new BlobReader(inputStream))
        {
            this.DeviceAddress = blobReader.ReadUInt16();
            this.StoredDateTime = DateTime.FromBinary( blobReader.ReadInt64() );
            this.ToolId = blobReader.ReadString();
            this.BlobEntries = blobReader.ReadBlobEntries();
        }
    }

    /// <summary>
    /// Reads only the information part from an input stream, i.e. does not read the blob entries.
    /// </summary>
    /// <param name="inputStream">The input stream to read from.</param>
    public void ReadInfoFromStream(Stream inputStream)
    {
        using ( BlobReader blobReader = new BlobReader( inputStream ) )
        {
            this.DeviceAddress = blobReader.ReadUInt16();
            this.StoredDateTime = DateTime.FromBinary( blobReader.ReadInt64() );
            this.ToolId = blobReader.ReadString();
        }
    }

    /// <summary>
    /// Writes the blobfile to an output stream.
    /// </summary>
    /// <param name="outputStream">The output stream to write to.</param>
    public void WriteToStream(Stream outputStream)
    {
        using(BlobWriter blobWriter = new BlobWriter(outputStream))
        {
            blobWriter.Write( this.DeviceAddress );
            blobWriter.Write( this.StoredDateTime.ToBinary() );
            blobWriter.Write( this.ToolId );
            blobWriter.Write( this.BlobEntries );
        }
    }

	/// <summary>
	/// Creates a new BlobFile and reads it from an input stream.
	/// </summary>
	/// <param name="inputStream">The input stream to read from.</param>
	/// <returns>The BlobFile that has been read from the stream.</returns>
	public static BlobFile CreateFromStream(Stream inputStream)
	{
		BlobFile blobFile = new BlobFile();
		blobFile.ReadFromStream(inputStream);
		return blobFile;
	}

    /// <summary>
    /// Reads this BlobFile from a compressed input stream.
    /// </summary>
    /// <param name="inputStream">The input stream to read from.</param>
    public void ReadFromCompressedStream(Stream inputStream)
    {
        using (GZipStream gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
        {
            using (BlobReader blobReader = new BlobReader(gzipStream))
            {
                this.DeviceAddress = blobReader.ReadUInt16();
                this.StoredDateTime = DateTime.FromBinary(blobReader.ReadInt64());
                this.ToolId = blobReader.ReadString();
                this.BlobEntries = blobReader.ReadBlobEntries();
            }
        }
    }

    /// <summary>
    /// Writes the blobfile to a compressed output stream.
    /// </summary>
    /// <param name="outputStream">The output stream to write to.</param>
    public void WriteToCompressedStream(Stream outputStream)
    {
        using (GZipStream gzipStream = new GZipStream(outputStream, CompressionLevel.Optimal))
        {
            using (BlobWriter blobWriter = new BlobWriter(gzipStream))
            {
                blobWriter.Write(this.DeviceAddress);
                blobWriter.Write(this.StoredDateTime.ToBinary());
                blobWriter.Write(this.ToolId);
                blobWriter.Write(this.BlobEntries);
            }
        }
    }

    /// <summary>
    /// Creates a new BlobFile and reads it from a compressed input stream.
    /// </summary>
    /// <param name="inputStream">The input stream to read from.</param>
    /// <returns>The BlobFile that has been read from the stream.</returns>
    public static BlobFile CreateFromCompressedStream(Stream inputStream)
    {
        BlobFile blobFile = new BlobFile();
        blobFile.ReadFromCompressedStream(inputStream);
        return blobFile;
    }
}
