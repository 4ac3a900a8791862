/*
 * Axis kinds, sent as their integers, so keep each value fixed.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakAxisType
{
    Invalid = -1,
    Linear = 0,
    Rotary = 1,
}
