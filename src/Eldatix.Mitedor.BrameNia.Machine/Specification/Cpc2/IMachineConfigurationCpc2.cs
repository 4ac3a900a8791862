/*
 * Configuration for the second variant: it pairs machine metadata with a SignalLayoutCpc2 and
 * reports the read and write area sizes.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    public interface IMachineConfigurationCpc2
    {
        MachineData MachineMetaData { get; set; }
        SignalLayoutCpc2 SignalLayout { get; set; }

        int GetReadAreaSize();

        int GetWriteAreaSize();
    }
}
