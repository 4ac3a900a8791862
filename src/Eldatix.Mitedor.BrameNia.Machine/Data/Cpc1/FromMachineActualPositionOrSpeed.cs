/*
 * Holds one position or speed reading as a raw integer and a converted double, together with the
 * axis type and the PositionOrSpeedOutputMode it was reported for.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class FromMachineActualPositionOrSpeed
{
    public int Index { get; set; }

    public string Name { get; set; }

    public int RawValue { get; set; }

    public double Value { get; set; }

    public AxisType AxisType {  get; set; }

    public PositionOrSpeedOutputMode OutputMode { get; set; }
}
