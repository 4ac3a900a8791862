/*
 * Holds one acknowledgement value from the machine with its index and name.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1
{
    public class FromMachineAck
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public int AckValue { get; set; }
    }
}
