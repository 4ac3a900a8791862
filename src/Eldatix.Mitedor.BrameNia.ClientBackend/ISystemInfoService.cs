/*
 * Declares getting and saving a system id, names its file as a constant, and reports OS, software,
 * device and packaging details.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;
using NuGet.Versioning;

public interface ISystemInfoService
{
    public const string SystemIdFileName = "system_id.dat";

    string GetSystemId();
    
    bool SaveSystemId(string systemId);

    string OperatingSystem { get; }

    SemanticVersion SoftwareVersion { get; }

    string SoftwareName { get; }

    string DeviceName { get; }

    bool IsRunningInstalledMsixPackage { get; }
}
