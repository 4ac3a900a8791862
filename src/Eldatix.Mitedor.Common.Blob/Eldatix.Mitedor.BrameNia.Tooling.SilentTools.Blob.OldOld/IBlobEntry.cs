namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    /// <summary>
    /// One entry of an old blob: its id, then the value that the entry reads and writes itself.
    /// </summary>
    public interface IBlobEntry
    {
        ushort Id { get; set; }

        void Read(BlobReader blobReader);

        void Write(BlobWriter blobWriter);
    }
}
