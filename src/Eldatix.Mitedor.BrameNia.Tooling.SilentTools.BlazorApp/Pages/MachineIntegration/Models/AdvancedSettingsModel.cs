/*
 * Carries advanced settings: an optional action channel index and a host name that validation
 * marks required.
 */
using System.ComponentModel.DataAnnotations;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;

internal class AdvancedSettingsModel
{
    public int? ActionChannelIndex { get; set; }

    [Required]
    public string HostName { get; set; }
}
