/*
 * Holds one axis position as the raw integer read from the machine and its scaled double, with
 * name, physical name and axis type.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class FromMachineActualPosition
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string PhysicalName { get; set; }

        public int RawValue { get; set; }

        public double Value { get; set; }

        public AxisType AxisType { get; set; }
    }
}
