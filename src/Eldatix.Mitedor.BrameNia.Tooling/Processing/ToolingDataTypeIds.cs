/*
 * Holds fixed GUID strings, kept as text, that tag each kind of processed or normalized tooling
 * data, from temperature and vibration to per-axis force.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.Processing;

/// <summary>
/// These are public const fields, so C# copies each value into every calling assembly at compile
/// time, and changing one means rebuilding those callers.
/// </summary>
public static class ToolingDataTypeIds
{
    public const string TemperatureProcessedGuid = "41b00061-2d9e-4438-8f6a-1491d6f12611";
    public const string SurfaceFinishProcessedGuid = "0a579244-3b90-41db-a99d-f8e049c76f19";
    /// <summary>
    /// Matches the surface-finish identifier except for its last two characters, so only a
    /// full-string comparison tells the two apart.
    /// </summary>
    public const string SurfaceFinishAccProcessedGuid = "0a579244-3b90-41db-a99d-f8e049c76f20";
    public const string VibrationProcessedGuid = "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63";
    public const string LoadProcessedGuid = "ef45eeef-d42c-47a2-abf9-111f337904c2";
    public const string DeflectionProcessedGuid = "1b96900f-70d3-4e32-b843-44029f8133a9";
    public const string ToolLevelProcessedGuid = "0e50a373-2532-439d-9f1c-45f214fdbadc";
    public const string HumidityProcessedGuid = "74b70679-9643-4498-b5ed-6134c2c1dcc6";
    public const string AccRmsProcessedGuid = "c0f1a2b4-3d7e-4a8f-9b5c-6d0e5f1b2c3d";
    public const string ForceXNormalizedGuid = "9c259104-e90f-4987-8ed6-cd2c5fe969b1";
    public const string ForceYNormalizedGuid = "628beae8-71c0-407e-9d01-37ce25220439";
    public const string ForceZNormalizedGuid = "de2bd201-be3b-410b-8115-82940eb51f50";

}
