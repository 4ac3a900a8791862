/*
 * Blob entry whose value is preceded by a 7-bit encoded version number. The number is written from
 * CurrentVersion and stored in ReadVersion when read.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

public abstract class BlobEntryVersioned<T> : BlobEntry<T>
{
    public int ReadVersion { get; private set; }
    public abstract int CurrentVersion { get; }

    /// <summary>
    /// These methods hide the base ones rather than overriding them. A call made through a
    /// BlobEntry&lt;T&gt; or IBlobEntry reference skips the version prefix.
    /// </summary>
    public new void Read(BlobReader blobReader)
    {
        ReadVersion = blobReader.Read7BitEncodedInt();
        base.Read(blobReader);
    }

    public new void Write(BlobWriter blobWriter)
    {
        blobWriter.Write7BitEncodedInt(CurrentVersion);
        base.Write(blobWriter);
    }
}
