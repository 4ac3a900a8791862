/*
 * Describes one machine axis by name, axis type and numeric id; any of the three may be null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.MachineInformation;

public class MachineAxisInfo
{
    public string? AxisName    { get; set; }
    
    public AxisType? AxisType { get; set; }
    
    public int? AxisId         { get; set; }
}
