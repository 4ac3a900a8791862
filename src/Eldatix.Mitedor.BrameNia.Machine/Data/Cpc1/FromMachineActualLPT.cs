/*
 * Holds one reading as a raw integer and a converted double, tagged with a motor index and the
 * LoadPowerTorqueOutputMode it was reported in.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class FromMachineActualLPT
{
    public int Index { get; set; }

    public string Name { get; set; }

    public int RawValue { get; set; }

    public double Value { get; set; }

    public int MotorIndex { get; set; }

    public LoadPowerTorqueOutputMode OutputMode { get; set; }
}
