namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

using System.IO;
using System.Collections.Generic;

/// <summary>
/// Class for writing blobfiles to byte arrays and to streams.
/// </summary>
public class BlobWriter : BinaryWriter
{
    /// <summary>
	/// Initializes a new instance of the BlobWriter class.
	/// </summary>
	public BlobWriter () : base(new MemoryStream())
    {
    }

    /// <summary>
	/// Initializes a new instance of the BlobWriter class.
	/// </summary>
	/// <param name="output">The output stream to write to.</param>
    public BlobWriter (Stream output) : base(output) 
	{ 
	}

	/// <summary>
	/// Initializes a new instance of the BlobWriter class.
	/// </summary>
	/// <param name="byteArray">The byte array to write to.</param>
	public BlobWriter (byte[] byteArray) : base(new MemoryStream(byteArray))
	{
	}

	/// <summary>
	/// Writes a single blob entry to an output stream.
	/// </summary>
	/// <param name="blobEntry">The blob entry to write.</param>
	public void Write(IBlobEntry blobEntry)
	{
		this.Write(blobEntry.Id);
		blobEntry.Write(this);
		this.Flush();
	}
	
	/// <summary>
	/// Writes a collection of blob entries to an output stream.
	/// </summary>
	/// <param name="blobEntries">The blob entries to write.</param>
	public void Write(IEnumerable< IBlobEntry > blobEntries)
	{
		foreach(IBlobEntry blobEntry in blobEntries)
		{
			this.Write(blobEntry);
		}
	}

	/// <summary>
	/// Invoke the base classes Write7BitEncodedInt because of protecion level.
	/// Needed because it is called in contained blob classes.
	/// </summary>
	public void Write7BitEncodedInt(int value)
    {
		base.Write7BitEncodedInt(value);
    }
}
