/*
 * Measurement units; Unknown is -1, so a zero default means millimetres.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakSystemUnits
{
    Unknown = -1,
    Mm = 0,
    Inch = 1,
}
