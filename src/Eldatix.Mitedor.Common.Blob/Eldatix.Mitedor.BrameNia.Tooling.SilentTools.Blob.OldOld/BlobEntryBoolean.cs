/*
 * Blob entry holding a bool. It reads the value through BlobReader.ReadBoolean and writes it with
 * the matching BlobWriter.Write overload.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public class BlobEntryBoolean : BlobEntry<bool>
    {
        protected override void ReadImplemented(BlobReader blobReader)
        {
            this.Value = blobReader.ReadBoolean();
        }

        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write(this.Value);
        }
    }
}
