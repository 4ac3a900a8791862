using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;

/// <summary>
/// Step of the deflection calibration after the introduction: how the component is set up in the machine.
/// </summary>
public class SetupComponent : SubscribingComponent
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(1, "h4");
        builder.AddContent(2, (string)R["DeflectionCalibration_SetupStep_Title.Text"]);
        builder.CloseElement();
        builder.OpenElement(3, "ul");
        builder.OpenElement(4, "li");
        builder.AddContent(5, (string)R["DeflectionCalibration_SetupStep_ListA.Text"]);
        builder.CloseElement();
        builder.OpenElement(6, "li");
        builder.AddContent(7, (string)R["DeflectionCalibration_SetupStep_ListB.Text"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
