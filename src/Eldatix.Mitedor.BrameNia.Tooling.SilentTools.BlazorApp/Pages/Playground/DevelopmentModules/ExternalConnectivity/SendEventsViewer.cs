/*
 * Renders a grid container holding one SendEventComponent for each entry in SendEvents, handing
 * every child its own event plus the shared ExternalService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public class SendEventsViewer : ComponentBase
{
    /// <summary>
    /// The list of available events (functions) to fire
    /// </summary>
    [Parameter] public required IReadOnlyList<SendEventFunction> SendEvents { get; set; }

    /// <summary>
    /// The external service to execute the event on
    /// </summary>
    [Parameter] public IExternalService? ExternalService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-grid send-event-data-grid");
        // This valueless attribute ties the div to the component's scoped stylesheet.
        __builder.AddAttribute(2, "b-05cmtfcuv4");
        // An empty list still renders the grid div, just with no children.
        foreach (SendEventFunction item in SendEvents)
        {
            // The sequence numbers stay fixed across iterations because they mark positions in the
            // render code rather than counting items.
            __builder.OpenComponent<SendEventComponent>(3);
            __builder.AddComponentParameter(4, "SendEvent", (object) RuntimeHelpers.TypeCheck<SendEventFunction>(item));
            // The same ExternalService goes to every child, passed through unchanged even when
            // null.
            __builder.AddComponentParameter(5, "ExternalService", (object) RuntimeHelpers.TypeCheck<IExternalService>(ExternalService));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}
