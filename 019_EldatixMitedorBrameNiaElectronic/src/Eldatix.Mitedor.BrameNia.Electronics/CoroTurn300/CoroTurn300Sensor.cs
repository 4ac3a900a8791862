using Eldatix.Mitedor.BrameNia.Electronics.SendCommands;
using Eldatix.Mitedor.BrameNia.Electronics.SendAndReceive;
using Eldatix.Mitedor.BrameNia.Electronics.Calculations;

namespace Eldatix.Mitedor.BrameNia.Electronics.CoroTurn300
{
    public class CoroTurn300Sensor
    {
    }
}
