/*
 * Renders a titled tile with three empty div containers and passes their ids to the injected
 * live-data handler after each render. The main container's id is built once per instance. The
 * sidecar and reference ids are that id plus a suffix, so one value links the markup to the
 * handler call. On disposal the handler is told to release the graph keyed by graphId.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.V2;

public class LiveViewGraph : SubscribingComponent
{
    /// <summary>
    /// Added as a bare attribute to each element built below, so selectors keyed on this attribute
    /// match them.
    /// </summary>
    private const string CssScope = "b-6dohmw866j";

    [Inject] private LiveDataJSHandler LiveData { get; set; } = null;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets a distinct id such
    /// as "areaGraph_" followed by those digits, and two graphs on one page do not share element
    /// ids.
    /// </summary>
    private string areaGraphId = $"areaGraph_{Guid.NewGuid().ToString("N")}";

    [Parameter] public string graphId { get; set; } = string.Empty;
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Placement { get; set; } = "grs-1 gcs-1 gre-end gce-end";
    private string tileCssString
    {
        get
        {
            return $"{Placement} ";
        }
    }

    /// <summary>
    /// The sequence numbers are fixed literals that rise in source order; Blazor's diffing relies
    /// on them, so keep them constant and unique when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", tileCssString);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "radiusHiderContainer");
            content.AddAttribute(5, CssScope);

            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "radiusHider");
            content.AddAttribute(8, CssScope);

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "graphLiberator");
            content.AddAttribute(11, CssScope);
            content.OpenElement(12, "div");
            content.AddAttribute(13, "id", areaGraphId);
            content.AddAttribute(14, "class", "w-100 h-100 position-relative");
            content.AddAttribute(15, CssScope);
            content.CloseElement();
            // This closes the first graphLiberator; the sidecar and reference blocks below are its
            // siblings inside radiusHider.
            content.CloseElement();

            content.AddMarkupContent(16, "\n            ");

            content.OpenElement(17, "div");
            content.AddAttribute(18, "class", "graphSideCar");
            content.AddAttribute(19, CssScope);
            content.OpenElement(20, "div");
            // With the example id this becomes "areaGraph_<32 hex digits>_sidecar".
            content.AddAttribute(21, "id", $"{areaGraphId}_sidecar");
            content.AddAttribute(22, "class", "w-100 h-100 position-relative");
            content.AddAttribute(23, CssScope);
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(24, "\n            ");

            content.OpenElement(25, "div");
            content.AddAttribute(26, "class", "graphLiberator");
            content.AddAttribute(27, CssScope);
            content.OpenElement(28, "div");
            content.AddAttribute(29, "id", $"{areaGraphId}_reference");
            content.AddAttribute(30, "class", "w-100 h-100 position-relative");
            content.AddAttribute(31, CssScope);
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
            // These close radiusHider and then radiusHiderContainer, so the h5 title is a sibling
            // of the container in the tile content.
            content.CloseElement();

            content.AddMarkupContent(32, "\n    ");

            content.OpenElement(33, "h5");
            content.AddAttribute(34, "class", "text-uppercase pe-5 tileTitle z-0");
            content.AddAttribute(35, CssScope);
            content.AddContent(36, Title);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    // Call initiateCanvasJS and display the graph as control finishes rendering.
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        // Runs after every render, not only the first, because firstRender is not checked here.
        LiveData.InitiateGraph(areaGraphId, graphId);
    }

    public override void Dispose()
    {
        // This runs before base.Dispose(), so the handler is released ahead of the base class
        // teardown.
        LiveData.DisposeRender(graphId);

        base.Dispose();
    }
}
