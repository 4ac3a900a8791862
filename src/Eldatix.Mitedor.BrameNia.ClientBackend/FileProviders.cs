/*
 * Declares async export of one or several files by source path, and import returning name–stream
 * pairs for given extensions.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

public interface IExportFileProvider
{
    Task ExportFileAsync(string sourcePath, bool openFolder = false);

    Task ExportFilesAsync(IEnumerable<string> sourcePaths);
}

public interface IImportFileProvider
{
    Task<IEnumerable<KeyValuePair<string, Stream>>> ImportFilesAsNamedStreamsAsync(params string[] fileExtensions);
}
