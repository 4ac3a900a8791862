/*
 * Acknowledgement value decoded by ToMachineData.Create, with its signal's Index and Name.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class ToMachineAck
{
    public int Index { get; internal set; }

    public string? Name { get; internal set; }

    public int AckValue { get; internal set; }
}
