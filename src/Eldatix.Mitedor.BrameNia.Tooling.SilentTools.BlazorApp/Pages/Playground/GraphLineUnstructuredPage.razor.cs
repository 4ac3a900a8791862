/*
 * Playground page that feeds a live line graph with a random walk and lets the user open and close
 * zones on it. After the first render, a timer pushes a new value every 50 ms through the captured
 * graph reference. The Start and End buttons add zones and close them last-in, first-out, using a
 * stack of the IDs the graph returns. The content sits inside ContentEnabled, with a predicate on
 * the IsPlaygroundPageEnabled setting where a null setting counts as false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.GraphLineUnstructured;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground;

[Route("/playground/GraphLineUnstructured")]
public class GraphLineUnstructuredPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Running graph value; starts at 0 and drifts by the timer's random steps.
    /// </summary>
    private double Value = 0;
    private readonly Random rand = new();
    /// <summary>
    /// Set by the reference capture in BuildPageContent and null until the graph has rendered, so
    /// every caller uses null-conditional access.
    /// </summary>
    private GraphLineUnstructured? GraphReference { get; set; }
    private System.Threading.Timer timer;
    private Stack<string> StartedZones = [];

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        // Started only once, after the first render, so the graph reference can already be
        // captured; a due time of 0 fires at once, then every 50 ms.
        if (firstRender)
            timer = new System.Threading.Timer(UpdateValue, null, 0, 50);
    }

    /// <summary>
    /// Runs on a timer thread. Each tick adds a step in [-0.5, 0.5); for example, NextDouble 0.8
    /// gives +0.3.
    /// </summary>
    private void UpdateValue(object? state)
    {
        Value += rand.NextDouble() - .5;
        GraphReference?.UpdateValue(Value);
    }

    private void ZoneStart()
    {
        // The upper bound of Random.Next is exclusive, so the index runs from 0 to count-1 over
        // the GraphZoneType names.
        int availableZoneCount = Enum.GetNames(typeof(GraphZoneType)).Length;
        var random = new Random();
        // Only a non-empty ID is kept, so a missing graph or a null result leaves the stack
        // unchanged.
        if (GraphReference?.ZoneAdd((GraphZoneType)random.Next(0, availableZoneCount)) is string coloringRegionId &&
            !string.IsNullOrEmpty(coloringRegionId))
        {
            StartedZones.Push(coloringRegionId);
        }
    }

    private void ZoneEnd()
    {
        // Pops the most recently started zone, so End closes zones in reverse start order; with
        // none open it does nothing.
        if (StartedZones.Count > 0)
            GraphReference?.ZoneEnd(StartedZones.Pop());
    }

    /// <summary>
    /// Stops further ticks; the timer is null if the page is disposed before its first render.
    /// </summary>
    public virtual void Dispose()
        => timer?.Dispose();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContentEnabled>(0);
        builder.AddComponentParameter(1, "IsContentEnabledFunc", (Func<DevelopmentSettings, bool>)(ds => ds.IsPlaygroundPageEnabled.GetValueOrDefault()));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GraphLineUnstructured>(2);
        builder.AddComponentParameter(3, "Title", "Test");
        builder.AddComponentParameter(4, "Placement", "grs-1 gre-12 gcs-1 gce-end");
        builder.AddComponentReferenceCapture(5, graph => GraphReference = (GraphLineUnstructured)graph);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");
        builder.OpenComponent<Tile>(7);
        builder.AddComponentParameter(8, "CssClass", "grs-12 gre-end gcs-1 gce-end");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildZoneButtons);
        builder.CloseComponent();
    }

    private void BuildZoneButtons(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");

        builder.OpenComponent<Button>(11);
        builder.AddComponentParameter(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoneStart));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, "Start zone")));
        builder.CloseComponent();

        builder.AddMarkupContent(15, "\n        ");

        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoneEnd));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(content => content.AddContent(19, "End zone")));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
