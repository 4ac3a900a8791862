/*
 * Holds the required tool name, limited by the StringByteCount rule for names; Reset clears it
 * back to an empty string.
 */
using System.ComponentModel.DataAnnotations;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input.Validation;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Models {
internal class ToolIdentification
{
    [Required]
    [StringByteCount(StringByteCount.TypeEnum.Name)]
    public string Name { get; set; } = String.Empty;

    public void Reset()
    {
        this.Name = String.Empty;
    }
}

}
