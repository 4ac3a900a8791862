/*
 * Holds a single optional host name setting, null when unset.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms
{
    public class MazakMachineManagerPmsSettings
    {
        public string? HostName { get; set; }
    }
}
