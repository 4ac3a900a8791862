/*
 * Wraps a file path handed to a caller and, on disposal, deletes the file only if it was flagged
 * as temporary and sits somewhere beneath the provider's TempPath plus the openfile subfolder. The
 * temp root is read from the provider at dispose time, not when the object is built.
 */
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public sealed class OpenedFile : IDisposable
    {
        /// <summary>
        /// Command lines openfile will write the temp file under this sub folder inside temp folder.
        /// </summary>
        public const string TempPathSubFolder = "openfile";
        private readonly IStoragePathProvider _StoragePathProvider;
        public string FilePath { get; }
        private readonly bool _IsTempFile;

        public OpenedFile(IStoragePathProvider storagePathProvider, string filePath, bool isTempFile = false)
        {
            _StoragePathProvider = storagePathProvider;
            FilePath = filePath;
            _IsTempFile = isTempFile;
        }

        public void Dispose()
        {
            // Both checks must pass. A file not flagged as temp, or a temp file outside the
            // openfile folder, is left on disk.
            if(_IsTempFile && IsUnderDirectory(System.IO.Path.Combine(_StoragePathProvider.TempPath,TempPathSubFolder), FilePath))
            {
                File.Delete(FilePath);
            }
        }

        /// <summary>
        /// Walks up the ancestors of filePath and compares each one's FullName with the directory's
        /// FullName, so any depth matches. For example, temp/openfile/a/b.txt qualifies through its
        /// grandparent. The comparison is exact string equality, so paths that differ only in
        /// letter case do not match.
        /// </summary>
        private static bool IsUnderDirectory(string directoryPath, string filePath)
        {
            var directory = new DirectoryInfo(directoryPath);
            var fileDir = new DirectoryInfo(filePath);

            var isIn = false;
            while (fileDir.Parent != null)
            {
                if (fileDir.Parent.FullName == directory.FullName)
                {
                    isIn = true;
                    break;
                }
                else
                {
                    fileDir = fileDir.Parent;
                }
            }
            return isIn;
        }
    }
}
