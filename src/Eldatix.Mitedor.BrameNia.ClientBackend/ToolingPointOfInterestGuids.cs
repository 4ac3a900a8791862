/*
 * Holds fixed point-of-interest ids as GUID strings and two lookup tables built from them: one
 * maps processed data type ids to the matching max-value point of interest, and the other maps
 * every point-of-interest id to its localized key phrase. Guid.Parse runs in the static
 * initializer, so a malformed constant makes the class's first use throw
 * TypeInitializationException.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

public static class ToolingPointOfInterestGuids
{
    #region Point of interest ids
    
    /// <summary>
    /// The in-cut and out-of-cut ids appear only in the key phrase map and have no data type entry.
    /// </summary>
    public const string InCutGuid = "399dbd91-fe46-4a22-b58f-046cf603dae7";
    public const string OutOfCutGuid = "ac8c218b-bc86-4bd3-8ead-5aa23500cff8";
    
    /// <summary>
    /// Each max-value id is the value for exactly one processed data type in
    /// DataTypeToMaxValuePointOfInterestMap.
    /// </summary>
    public const string MaxLoadGuid = "3f69d5ef-b780-4d91-af74-aa7e2ad88d05";
    public const string MaxDeflectionGuid = "09808e5a-1973-4c11-963a-e9c2f1685f2d";
    public const string MaxVibrationGuid = "75624109-34a1-4e37-8361-88cf3ec1b61c";
    public const string MaxSurfaceFinishGuid = "8ea7539f-5e63-4845-b10d-5f6e9cbcf74f";
    public const string MaxTemperatureGuid = "0df54208-1409-4446-a3ec-f74e44b551a0";

    /// <summary>
    /// Maps data type id's to max value point of interest id's
    /// </summary>
    public static readonly 
        IDictionary<Guid, Guid> 
        DataTypeToMaxValuePointOfInterestMap = new Dictionary<Guid, Guid>
        {
            {Guid.Parse(ToolingDataTypeIds.LoadProcessedGuid), Guid.Parse(MaxLoadGuid)},
            {Guid.Parse(ToolingDataTypeIds.DeflectionProcessedGuid), Guid.Parse(MaxDeflectionGuid)},
            {Guid.Parse(ToolingDataTypeIds.VibrationProcessedGuid), Guid.Parse(MaxVibrationGuid)},
            {Guid.Parse(ToolingDataTypeIds.SurfaceFinishProcessedGuid), Guid.Parse(MaxSurfaceFinishGuid)},
            {Guid.Parse(ToolingDataTypeIds.TemperatureProcessedGuid), Guid.Parse(MaxTemperatureGuid)}
        };
    
    #endregion
    #region Common point of interest keys

    /// <summary>
    /// Covers all seven ids above. The dictionary initializer throws ArgumentException on a
    /// duplicate key, so every constant must stay distinct.
    /// </summary>
    public static readonly
        IDictionary<Guid, string>
        PointOfInterestKeyPhrase = new Dictionary<Guid, string>
        {
            {Guid.Parse(InCutGuid), KeyPhrase.InCut},
            {Guid.Parse(OutOfCutGuid), KeyPhrase.OutOfCut},
            {Guid.Parse(MaxLoadGuid), KeyPhrase.MaxLoad},
            {Guid.Parse(MaxDeflectionGuid), KeyPhrase.MaxDeflection},
            {Guid.Parse(MaxVibrationGuid), KeyPhrase.MaxVibration},
            {Guid.Parse(MaxSurfaceFinishGuid), KeyPhrase.MaxSurfaceFinish},
            {Guid.Parse(MaxTemperatureGuid), KeyPhrase.MaxTemperature}
        };
    #endregion
}
