/*
 * Configuration that holds machine data and a signal layout and reports the sizes of the read and
 * write areas.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    public interface IMachineConfiguration
    {
        MachineData MachineData { get; set; }
        SignalLayout SignalLayout { get; set; }
        int GetReadAreaSize();
        int GetWriteAreaSize();
    }
}
