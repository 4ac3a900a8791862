/*
 * Serves the tool setup route. The page places a titled Tile, carrying the toolSetup info link,
 * inside ConnectionRequired's child content, and the tile hosts ToolSetupGraph. The page keeps no
 * state and subscribes to nothing itself. All tool data handling lives in the graph component.
 */
using Microsoft.JSInterop;
using System.IO.IsolatedStorage;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Eldatix.Mitedor.Common;
using System.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup
{
    [Route("/toolsetup")]
    public class ToolSetupPage : SubscribingComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tile is supplied as ConnectionRequired's ChildContent rather than rendered
            // directly, so ConnectionRequired decides what is shown.
            builder.OpenComponent<ConnectionRequired>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(connected =>
            {
                connected.OpenComponent<Tile>(2);
                connected.AddComponentParameter(3, "CssClass", "placer-toolView-selectedTool-body scrollable grs-1 gcs-1 gre-end gce-end d-grid containerToolSetup");
                connected.AddComponentParameter(4, "InfoURL", "toolSetup");
                connected.AddComponentParameter(5, "Title", (string)R["PageTitle_ToolSetup"]);
                connected.AddAttribute(6, "ChildContent", (RenderFragment)(tile =>
                {
                    // No parameters are passed, because ToolSetupGraph gets the current tool, its
                    // settings and the tool check through injection.
                    tile.OpenComponent<ToolSetupGraph>(7);
                    tile.CloseComponent();
                }));
                connected.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
