/*
 * Supplies fixed, made-up system details. Saving a system ID reports success but stores nothing,
 * so the getter still returns its constant.
 */
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;

public class MockSystemInfoService : ISystemInfoService
{
	public string OperatingSystem => "Mock operating system";
	/// <summary>
	/// Builds a new version 1.0.0 on every read.
	/// </summary>
	public SemanticVersion SoftwareVersion => new(1,0,0);
	public string SoftwareName => "Mock software name";

	public string DeviceName => "Mock device";
	
	public bool IsRunningInstalledMsixPackage => false;

	public string GetSystemId()
	{
		return "MockSystemId";
	}

	public bool SaveSystemId(string systemId)
	{
		return true;
	}
}
