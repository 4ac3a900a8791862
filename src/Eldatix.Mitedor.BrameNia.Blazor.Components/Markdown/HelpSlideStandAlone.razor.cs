/*
 * Code-behind giving a help slide component an InfoURL parameter and a ModalGeneric property.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;

using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

public partial class HelpSlideStandAlone : ComponentBase
{
    ModalGeneric InfoModal { get; set; } = default!;

    [Parameter]
    public string InfoURL { get; set; } = default!;
}
