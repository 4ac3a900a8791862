/*
 * Layout that renders the routed page body inside a main element with class sand__main, nested in
 * a div with class main__section, with nothing else around it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

public class CleanLayout : LayoutComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match these frames across renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main__section");
        builder.OpenElement(2, "main");
        builder.AddAttribute(3, "class", "sand__main");
        builder.AddContent(4, Body);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }
}
