/*
 * Lays out a grid with one dynamically typed child per receive function. The child component type
 * comes from the function's runtime generic arguments, and the child gets the function and the
 * shared external service by parameter name. The viewer holds no subscriptions, so each child
 * tracks its own updates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public class ReceiveActionsViewer : ComponentBase
{
    [Parameter]
    public required IReadOnlyList<IReceiveActionFunction> ReceiveActions { get; set; }
    
    [Parameter]
    public IExternalService? ExternalService { get; set; }

    /// <summary>
    /// One generic argument selects ReceiveActionComponent over ReceiveActionType; any other count
    /// passes all arguments to ReceiveFunctionComponent&lt;,&gt;, which needs exactly two, e.g.
    /// arguments (int, string) give ReceiveFunctionComponent&lt;int, string&gt;.
    /// </summary>
    private static Type GetComponentType(IReceiveActionFunction receiveActionFunction)
    {
        Type? componentType = null;
        Type[] genericTypeArguments = receiveActionFunction.GetType().GenericTypeArguments;
        if (genericTypeArguments.Length == 1)
        {
            Type receiveActionType = receiveActionFunction.ReceiveActionType;
            componentType =  typeof(ReceiveActionComponent<>).MakeGenericType(receiveActionType);
        }
        else
        {
            componentType =  typeof(ReceiveFunctionComponent<,>).MakeGenericType(genericTypeArguments);
        }
        return componentType;
    }

    /// <summary>
    /// Keys must match the parameter names both child components declare; the function is passed
    /// as-is.
    /// </summary>
    private Dictionary<string, object?> GetParameters(IReceiveActionFunction receiveActionFunction)
    {
        return new Dictionary<string, object?>
        {
            { "ReceiveAction", receiveActionFunction },
            { "ExternalService", ExternalService }
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid data-grid");
        foreach (var receiveAction in ReceiveActions)
        {
            builder.OpenComponent<DynamicComponent>(3);
            builder.AddComponentParameter(4, nameof(DynamicComponent.Type), GetComponentType(receiveAction));
            builder.AddComponentParameter(5, nameof(DynamicComponent.Parameters), GetParameters(receiveAction));
            // Keying by the function keeps each child instance, and the subscriptions it made in
            // OnInitialized, with the same function when the list changes.
            builder.SetKey(receiveAction);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
