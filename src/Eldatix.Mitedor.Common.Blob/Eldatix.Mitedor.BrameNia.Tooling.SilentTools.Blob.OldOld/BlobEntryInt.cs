/*
 * Blob entry holding an int. It reads the value through BlobReader.ReadInt32 and writes it with
 * the matching BlobWriter.Write overload.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public class BlobEntryInt : BlobEntry<int>
    {
        protected override void ReadImplemented(BlobReader blobReader)
        {
            this.Value = blobReader.ReadInt32();
        }

        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write(this.Value);
        }
    }
}
