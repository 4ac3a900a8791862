/*
 * Holds one tool measurement's descriptive data, including lengths in millimetres and an optional
 * link by id to a reference data model.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker;

public class MeasurementMetadataModel
{
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// Init-only, so it is fixed once the object is created, while every other property stays
    /// settable.
    /// </summary>
    public bool IsNameProtected { get; init; }

    public string? MachineName { get; set; }

    public float? BarDiameterInMm { get; set; }

    public float? OverhangLengthInMm { get; set; }

    public string? HolderName { get; set; }

    public string? Comment { get; set; }

    public bool IsReference { get; set; }

    public Guid? ReferenceDataModelId { get; set; }
}
