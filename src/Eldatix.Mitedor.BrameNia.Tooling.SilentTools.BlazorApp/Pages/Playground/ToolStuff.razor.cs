/*
 * Chooses what the playground shows for the tool currently held by ICurrentToolService. With no
 * tool, or one that isn't Ready, it shows a "Please connect to a tool" tile. A
 * JalvonoRepresentation gets the Jalvono page and a BobbenRepresentation gets the Bobben
 * component. Any other tool gets a tile showing its name. Tool is read on each render, so the
 * choice follows whatever CurrentTool holds at that time.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Electronics;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Electronics.Bobben;
using Eldatix.Mitedor.BrameNia.ClientBackend.Bobben;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    public class ToolStuff : SubscribingComponent
    {
        [Parameter]
        public string CssClass { get; set; }
        [Inject]
        private ICurrentToolService CurrentToolService { get; set; }
        /// <summary>
        /// Not cached: every access reads the service again, so a single render can see a different
        /// tool than an earlier one.
        /// </summary>
        private IToolRepresentation Tool => CurrentToolService.CurrentTool;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Checking null and readiness first means the Jalvono and Bobben components are only
            // created for Ready tools, and the fallback branch can read Tool.Name without a null
            // check.
            if (Tool == null || Tool.State != ToolRepresentationState.Ready)
            {
                builder.OpenComponent<Tile>(0);
                builder.AddComponentParameter(1, nameof(Tile.Title), "Tool stuff");
                builder.AddComponentParameter(2, nameof(Tile.CssClass), CssClass);
                builder.AddAttribute(3, nameof(Tile.ChildContent), (RenderFragment)((builder2) =>
                {
                    builder2.AddMarkupContent(4, "<h5 class=\"text-danger text-center\">Please connect to a tool</h5>");
                }));
                builder.CloseComponent();
            }
            else if (Tool is JalvonoRepresentation)
            {
                builder.OpenComponent<Jalvono>(5);
                builder.AddComponentParameter(6, "CssClass", CssClass);
                // Jalvono compares this reference in OnParametersSet and reloads its sensor data
                // only when a different representation arrives.
                builder.AddComponentParameter(7, "ToolRepresentation", Tool);
                builder.CloseComponent();
            }
            else if (Tool is BobbenRepresentation)
            {
                // Bobben receives only the CSS class; no tool reference is passed to it here.
                builder.OpenComponent<Bobben>(8);
                builder.AddComponentParameter(9, "CssClass", CssClass);
                builder.CloseComponent();
            }
            else
            {
                // Fallback for any other Ready tool type, showing just the tool's name between
                // rules.
                builder.OpenComponent<Tile>(10);
                builder.AddComponentParameter(11, nameof(Tile.Title), "Your tool stuff here");
                builder.AddComponentParameter(12, nameof(Tile.CssClass), CssClass);
                builder.AddAttribute(13, nameof(Tile.ChildContent), (RenderFragment)((builder2) =>
                {
                    builder2.AddMarkupContent(14, "<hr>\n        ");
                    builder2.OpenElement(15, "p");
                    builder2.AddContent(16, "Tool Name: ");
                    builder2.AddContent(17, Tool.Name);
                    builder2.CloseElement();
                    builder2.AddMarkupContent(18, "\n        <hr>");
                }));
                builder.CloseComponent();
            }
        }
    }
}
