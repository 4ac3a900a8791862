/*
 * Acknowledged action signal's type and value, decoded by ToMachineData.Create from configured
 * offsets.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class ToMachineAckAction
{
    public int Index { get; internal set; }

    public string? Name { get; internal set; }

    public int ActionType { get; internal set; }

    public int ActionValue { get; internal set; }
}
