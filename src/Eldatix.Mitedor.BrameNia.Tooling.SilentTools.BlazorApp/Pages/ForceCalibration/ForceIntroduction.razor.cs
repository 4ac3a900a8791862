/*
 * Renders an introduction page as a two-column row. The left column holds a heading and a
 * three-item list, with each text looked up by key and cast to string. The right column hosts a
 * ToolSetupGraph component. The markup is built directly with RenderTreeBuilder, so every Open
 * call needs a matching Close call in nesting order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;

/// <inheritdoc />
public class ForceIntroduction : SubscribingComponent
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders;
        // gaps between them are allowed, but each number must stay tied to its position.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row scroll-container");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-7");
        builder.OpenElement(6, "section");
        builder.OpenElement(8, "h4");
        builder.AddContent(10, (string)R["DeflectionCalibration_IntroductionStep_Title.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\r\n            ");

        builder.OpenElement(12, "ul");
        builder.OpenElement(14, "li");
        builder.AddContent(16, (string)R["DeflectionCalibration_IntroductionStep_ListA.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n                ");
        builder.OpenElement(18, "li");
        builder.AddContent(20, (string)R["DeflectionCalibration_IntroductionStep_ListB.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n                ");
        builder.OpenElement(22, "li");
        builder.AddContent(24, (string)R["DeflectionCalibration_IntroductionStep_ListC.Text"]);
        builder.CloseElement();
        // Closes the list, then the section and the left column, in reverse order of opening.
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-5 align-self-center toolSetupContainer");
        // The graph is given no parameters here.
        builder.OpenComponent<ToolSetupGraph>(29);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
