/*
 * Blob entry holding a string. It reads the value through BlobReader.ReadString and writes it with
 * the matching BlobWriter.Write overload.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public class BlobEntryString : BlobEntry<string>
    {
        protected override void ReadImplemented(BlobReader blobReader)
        {
            this.Value = blobReader.ReadString();
        }

        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write(this.Value);
        }
    }
}
