/*
 * Enumerates the value kinds a table cell can be classified as.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public enum CellType
{
    Boolean,
    IntegerNumber,
    DecimalNumber,
    Error,
    SharedString,
    String,
    InlineString,
    Date
}
