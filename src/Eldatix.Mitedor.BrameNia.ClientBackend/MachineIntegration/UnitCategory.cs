/*
 * Unit categories, temperature or length, pinned to values 0 and 1.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public enum UnitCategory
{
    Temperature = 0,
    Length = 1
}
