/*
 * Describes one value written to the machine: its index, its memory offset and size, a scale
 * factor and offset, and its allowed minimum and maximum.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    public interface IToMachineDataConfiguration
    {
        string Description { get; set; }
        int Index { get; set; }
        int MemoryOffset { get; set; }
        int MemorySize { get; set; }
        double ScaleFactor { get; set; }
        double ScaleOffset { get; set; }

        double MaxValue { get; set; }
        double MinValue { get; set; }
    }
}
