using ToolBlobs = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.DefaultBlobs;

namespace Eldatix.Mitedor.Common.Blob.Jalvono;

/// <summary>
/// The default settings of a Jalvono blob: those of the tool blobs (Tooling.SilentTools.Blob.DefaultBlobs).
/// </summary>
public static class DefaultBlobs
{
    public static CommonAppSettings CreateCommonAppSettings() => ToolBlobs.CreateCommonAppSettings();

    public static AccelerometerAppSettings CreateDefaultAccelerometerAppSettings() => ToolBlobs.CreateDefaultAccelerometerAppSettings();

    public static StrainSourceAppSettings CreateDefaultStrainSourceAppSettings() => ToolBlobs.CreateDefaultStrainSourceAppSettings();
}
