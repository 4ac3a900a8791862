namespace Eldatix.Mitedor.BrameNia.Blazor.Components;

using System.Linq;
using Microsoft.AspNetCore.Components.Forms;

/// <summary>
/// Supplies the Bootstrap "is-invalid" CSS class for fields that have validation messages,
/// and no class otherwise.
/// </summary>
public class BootstrapFieldClassProvider : FieldCssClassProvider
{
    /// <inheritdoc />
    public override string GetFieldCssClass(EditContext editContext, in FieldIdentifier fieldIdentifier)
    {
        if (!editContext.GetValidationMessages(fieldIdentifier).Any())
        {
            return string.Empty;
        }

        return "is-invalid";
    }
}
