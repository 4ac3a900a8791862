namespace Eldatix.Mitedor.Common;

/// <summary>
/// Where the application keeps its files: settings, databases, recordings (BasePath) and temporary files (TempPath).
/// The Get… methods combine the path and create the folder when it does not exist.
/// </summary>
public interface IStoragePathProvider
{
    string BasePath { get; }

    string TempPath { get; }

    string GetFolderPath(params string[] paths);

    string GetPathForFile(string fileName, params string[] subFolders);

    string GetTempPathForFile(string fileName, params string[] subFolders);
}
