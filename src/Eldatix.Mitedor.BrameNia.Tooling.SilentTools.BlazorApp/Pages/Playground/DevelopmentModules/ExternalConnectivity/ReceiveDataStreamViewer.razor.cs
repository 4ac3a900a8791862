/*
 * Lists the data sources of a receive data stream as a grid of ReceiveDataStreamComponent
 * children. It re-renders when the stream reports that its sources were updated, while each child
 * handles its own value updates.
 */
using System.Reactive;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public class ReceiveDataStreamViewer : SubscribingComponent
{
    [Parameter] 
    public required IReceiveDataStream ReceiveDataStream { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        ReceiveDataStream.DataSourcesUpdated.Subscribe(UpdateDataSources, CancelSubscriptionToken);
    }

    private void UpdateDataSources(Unit unit)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing, not even the grid container, until DataSources is set.
        if (ReceiveDataStream.DataSources == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid receive-data-stream-data-grid");
        foreach (var dataStream in ReceiveDataStream.DataSources)
        {
            builder.OpenComponent<ReceiveDataStreamComponent>(3);
            builder.AddComponentParameter(4, nameof(ReceiveDataStreamComponent.DataStream), dataStream);
            // Keyed by source, so each child keeps its subscriptions when sources are added or
            // removed.
            builder.SetKey(dataStream);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
