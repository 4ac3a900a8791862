/*
 * Two firmware states; NoneFound is zero, so it is the default value.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

internal enum MissingFirmwareState
{
    NoneFound = 0,
    MicrocontrollersAvailable
}
