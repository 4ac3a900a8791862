/*
 * A page at /machine that stacks five child components in a fixed order: interface settings,
 * auto-connect settings, to-machine actions, limits and the machine log, separated by line breaks.
 * It takes no parameters and passes none to its children. Its render hook only defers to the base
 * class.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    [Route("/machine")]
    public class MachineIntegration : SubscribingComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Constant sequence numbers let the renderer's diff keep each child component's
            // identity and state across re-renders.
            builder.OpenComponent<MachineInterfaceSettings>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\r\n");
            builder.OpenComponent<AutoConnectSettings>(2);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n");
            builder.OpenComponent<ToMachineActionSettings>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n");
            builder.OpenComponent<MachineLimits>(6);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n");
            builder.OpenComponent<MachineLog>(8);
            builder.CloseComponent();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }
    }
}
