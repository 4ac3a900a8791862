/*
 * Blob entry holding a double. It reads the value through BlobReader.ReadDouble and writes it with
 * the matching BlobWriter.Write overload.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public class BlobEntryDouble : BlobEntry<double>
    {
        protected override void ReadImplemented(BlobReader blobReader)
        {
            this.Value = blobReader.ReadDouble();
        }

        protected override void WriteImplemented(BlobWriter blobWriter)
        {
            blobWriter.Write(this.Value);
        }
    }
}
