/*
 * Mounting positions are numbered from one, so the default value zero names no placement.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

internal enum SensorPlacement
{
    Front = 1,
    Back = 2,
    BehindDamper = 3
}
