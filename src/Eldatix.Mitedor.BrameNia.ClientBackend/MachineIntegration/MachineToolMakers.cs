namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

/// <summary>
/// Represents information about a machine tool maker.
/// </summary>
public class MachineToolMaker
{
    public MachineToolMaker(int id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Gets or sets the unique identifier for the machine tool maker.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the display name of the machine tool maker.
    /// </summary>
    public string Name { get; set; }
}

/// <summary>
/// Provides access to machine tool maker information.
/// </summary>
public static class MachineToolMakers
{
    private static readonly Dictionary<int, string> _manufacturerIds = new()
    {
        { EldatixMitedorId, "Eldatix Mitedor" },
        { DmgMoriId, "DMG Mori" },
        { WflId, "WFL" },
        { MazakId, "Mazak" },
        { DNSolutionsId, "DN Solutions" },
        { OkumaId, "Okuma" },
        { NilesSimmonsId, "NSH Technology" },
        { EmcoId, "EMCO" },
        { GurutzpeId, "Gurutzpe" },
    };

    public const int EldatixMitedorId = 1;
    public const int DmgMoriId = 2;
    public const int WflId = 3;
    public const int MazakId = 4;
    public const int DNSolutionsId = 5;
    public const int OkumaId = 6;
    public const int NilesSimmonsId = 7;
    public const int EmcoId = 8;
    public const int GurutzpeId = 9;

    public static string GetName(int? id)
    {
        if (!id.HasValue)
        {
            return string.Empty;
        }

        return _manufacturerIds.TryGetValue(id.Value, out string? name) ? name : "Unknown manufacturer";
    }

    /// <summary>
    /// Gets all known machine tool makers.
    /// </summary>
    /// <returns>An enumerable of machine tool makers.</returns>
    public static IEnumerable<MachineToolMaker> GetAllMakers()
    {
        foreach (KeyValuePair<int, string> kvp in _manufacturerIds)
        {
            yield return new MachineToolMaker(kvp.Key, kvp.Value);
        }
    }
}
