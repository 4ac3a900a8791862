/*
 * Carries an index, a name, and an action type with its integer value.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1
{
    public class FromMachineAction
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public int ActionType { get; set; }

        public int ActionValue { get; set; }
    }
}
