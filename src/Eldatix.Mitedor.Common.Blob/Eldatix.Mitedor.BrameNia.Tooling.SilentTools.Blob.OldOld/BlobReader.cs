namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

using System;
using System.Collections.Generic;
using System.IO;
using Eldatix.Mitedor.Common.Logging;

/// <summary>
/// Class for reading blobfiles from byte arrays and streams.
/// </summary>
public class BlobReader : BinaryReader
{ 
	/// <summary>
	/// Initializes a new instance of the BlobReader class.
	/// </summary>
	/// <param name="stream">The input stream to read from.</param>
	public BlobReader(Stream stream) : base(stream) 
	{ 
	}

	/// <summary>
	/// Initializes a new instance of the BlobReader class.
	/// </summary>
	/// <param name="byteArray">The byte array to read from.</param>
	public BlobReader(byte[] byteArray) : base(new MemoryStream(byteArray))
	{
	}
	
	/// <summary>
	/// Reads the next blob entry from the stream, if it fails to read it will return false.
	/// </summary>
	/// <param name="blobEntry">The blob entry that was read from the stream</param>
	/// <returns>Returns true if the blob entry was read successfully, false otherwise.</returns>
	public bool ReadBlobEntry(out IBlobEntry blobEntry)
	{
		try
		{
			byte[] blobIdBytes = new byte[2];
			int readCount = 0;
			int bytesRead;
			while (readCount < 2 && (bytesRead = Read(blobIdBytes, readCount, 2 - readCount)) > 0)
			{
				readCount += bytesRead;
			}
			if (readCount == 2)
			{
				ushort blobId = BitConverter.ToUInt16(blobIdBytes, 0);
				if (blobId != 0 && blobId != 0xFFFF)
				{
					KeyValuePair< string, Type > blobinfo;
					if (BlobDataSpecification.BlobIdTypeMap.TryGetValue(blobId, out blobinfo))
					{
						Type blobType = blobinfo.Value;
						blobEntry = (IBlobEntry)Activator.CreateInstance(blobType);
						blobEntry.Id = blobId;
						blobEntry.Read(this);
						return true;
					}
					else if (Log.CheckLogLevel(LogLevel.Warning))
					{
						Log.Write( LogLevel.Warning, "Could not find blob id while reading blobentry: {0}", blobId);
					}
				}
			}
		}
		catch (Exception e)
		{
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write( LogLevel.Error, "Could not read blob entry");
                Log.Write( LogLevel.Error, "EXCEPTION: {0}", e.Message);
                Log.Write( LogLevel.Error, "STACKTRACE: {0}", e.StackTrace);
            }
		}
		blobEntry = null;
		return false;
	}
	
	/// <summary>
	/// Reads all the blob entries from the binary reader, or until it fails to read a valid blob entry.
	/// </summary>
	/// <returns>Returns a list of all the successfully read blob entries.</returns>
	public List<IBlobEntry> ReadBlobEntries()
	{
		List<IBlobEntry> blobEntries = new List<IBlobEntry>();
		IBlobEntry blobEntry;
		while(ReadBlobEntry(out blobEntry))
		{
			blobEntries.Add(blobEntry);
		}
		return blobEntries;
	}
	
	/// <summary>
	/// Invoke the base classes Read7BitEncodedInt because of protecion level.
	/// Needed because it is called in contained blob classes.
	/// </summary>
	public int Read7BitEncodedInt()
    {
		return base.Read7BitEncodedInt();
    }
}
