/*
 * Pairs a raw integer feed reading with its converted double value, index and name.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class FromMachineActualFeed
{
    public int Index { get; set; }

    public string Name { get; set; }

    public int RawValue { get; set; }

    public double Value { get; set; }
}
