/*
 * Feed multiplicator signal: RawValue as read from the buffer, Value as RawValue divided by
 * ScaleFactor.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

public class ToMachineFeedMultiplicator
{
    public int Index { get; internal set; }

    public string? Name { get; internal set; }

    public int RawValue { get; internal set; }

    public double Value { get; internal set; }
}
