/*
 * Lays out a grid of send-stream rows with one SendDataStreamComponent per entry in
 * SendDataStreams. Each component is closed over its stream's DataType at runtime and created
 * through DynamicComponent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public class SendDataStreamViewer : SubscribingComponent
{
    [Parameter]
    public required IReadOnlyList<ISendDataInfo> SendDataStreams { get; set; } = null!;

    [Parameter]
    public IExternalService ExternalService { get; set; } = null!;

    [Parameter]
    public bool? IsManualSendEnabled { get; set; }


    /// <summary>
    /// Closes the generic row over the stream's value type, for example
    /// SendDataStreamComponent&lt;double&gt; for a double stream, so the row receives the
    /// SendDataInfo&lt;T&gt; it matches on.
    /// </summary>
    private static Type GetComponentType(ISendDataInfo sendDataInfo)
    {
        var type = sendDataInfo.DataType;
        return typeof(SendDataStreamComponent<>).MakeGenericType(type);
    }

    /// <summary>
    /// The closed double type is used only for nameof; the parameter names are the same for every
    /// T. ExternalService and IsManualSendEnabled are forwarded unchanged to every row.
    /// </summary>
    private Dictionary<string, object> GetParameters(ISendDataInfo sendDataInfo)
    {
        return new Dictionary<string, object>()
            {
                { nameof(SendDataStreamComponent<double>.SendData), sendDataInfo },
                { nameof(SendDataStreamComponent<double>.ExternalService), ExternalService },
                { nameof(SendDataStreamComponent<double>.IsManualSendEnabled), IsManualSendEnabled },
            };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid send-data-stream-data-grid");
        foreach (var sendDataInfo in SendDataStreams)
        {
            builder.OpenComponent<DynamicComponent>(3);
            builder.AddComponentParameter(4, nameof(DynamicComponent.Type), GetComponentType(sendDataInfo));
            builder.AddComponentParameter(5, nameof(DynamicComponent.Parameters), GetParameters(sendDataInfo));
            // Keying by the stream object keeps each row's component instance, and the
            // subscriptions it made in OnInitialized, attached to the same stream when the list is
            // reordered or changed.
            builder.SetKey(sendDataInfo);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
