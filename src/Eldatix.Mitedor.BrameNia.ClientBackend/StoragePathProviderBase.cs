/*
 * Base class for storage path providers. Subclasses supply BasePath and TempPath, and the helpers
 * build paths under those roots, creating folders on the way so callers can write at once. The
 * file helpers join a root with subfolders, ensure that folder exists, then append the file name
 * without creating the file.
 */
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public abstract class StoragePathProviderBase : IStoragePathProvider
    {
        /// <summary>
        /// Joins the raw segments with no root and without the empty-root check in PathCombine,
        /// then creates the folder.
        /// </summary>
        public virtual string GetFolderPath(params string[] paths)
        {
            var path = Path.Combine(paths);
            EnsureDirectoryExists(path);
            return path;
        }

        public abstract string BasePath { get; }

        public abstract string TempPath { get; }

        public string GetPathForFile(string fileName, params string[] subFolders)
        {
            var p = PathCombine(BasePath, subFolders);

            EnsureDirectoryExists(p);

            return Path.Combine(p, fileName);
        }

        public string GetTempPathForFile(string fileName, params string[] subFolders)
        {
            var p = PathCombine(TempPath, subFolders);

            EnsureDirectoryExists(p);

            return Path.Combine(p, fileName);
        }

        protected static void EnsureDirectoryExists(string path)
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// For example, base "data" with subfolders "a" and "b" gives data/a/b. With no subfolders,
        /// the base is returned unchanged, and an empty base throws.
        /// </summary>
        protected static string PathCombine(string basePath, params string[] subFolders)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentException("Parameter cannot be null or empty.", nameof(basePath));
            }

            if (subFolders == null || subFolders.Length == 0)
            {
                return basePath;
            }
            else
            {
                var subfolder = Path.Combine(subFolders);
                return Path.Combine(basePath, subfolder);
            }
        }
    }
}
