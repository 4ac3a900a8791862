/*
 * Declares an empty public class with no fields, properties or methods.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.CoroTurn300
{
    public class CoroTurn300Sensor
    {
    }
}
