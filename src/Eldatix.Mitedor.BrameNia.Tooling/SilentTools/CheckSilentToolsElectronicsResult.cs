/*
 * Extends the base electronics check result with the outcome of a missing-firmware check.
 */
using Eldatix.Mitedor.BrameNia.Tooling;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

internal class CheckSilentToolsElectronicsResult : CheckElectronicsResult
{
    public MissingFirmwareResult MissingFirmwares { get; set; }
}
