/*
 * Pairs a file name with a stream of its contents; the constructor checks neither argument for
 * null.
 */
using System.IO;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class FileRequestInfo
    {
        public string FileName { get; }

        public Stream FileStream { get; }

        public FileRequestInfo(string fileName, Stream fileStream) 
        {
            FileName = fileName;
            FileStream = fileStream;
        }
    }
}
