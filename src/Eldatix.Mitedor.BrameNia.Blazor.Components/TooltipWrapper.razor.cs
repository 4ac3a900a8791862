using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    /// <summary>
    /// TooltipWrapper is a component that creates a tooltip for the component it wraps.
    /// </summary>
    public class TooltipWrapper : ComponentBase
    {
        /// <summary>
        /// ChildContent is a RenderFragment that represents the content contained inside the component's tag
        /// It is the element the tooltip will be created for
        /// </summary>
        [Parameter] public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Tooltip is the description of the tooltip
        /// </summary>
        [Parameter] public string Tooltip { get; set; } = string.Empty;

        /// <summary>
        /// Placement is the relative position of the tooltip to the component defined by the tooltip.
        /// It can be one of the following: left, right, top, bottom.
        /// Default is top.
        /// </summary>
        [Parameter] public string Placement { get; set; } = "top";

        /// <summary>
        /// JS is the injected IJSRuntime service
        /// </summary>
        [Inject] IJSRuntime JS { get; set; }

        /// <summary>
        /// Generates a unique id for the tooltip
        /// </summary>
        private string TooltipId { get; } = $"tooltip-{Guid.NewGuid()}";

        /// <summary>
        /// Renders the wrapping element that carries the tooltip
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "title", Tooltip);
            builder.AddAttribute(2, "data-bs-toggle", "tooltip");
            builder.AddAttribute(3, "data-bs-placement", Placement);
            builder.AddAttribute(4, "id", TooltipId);
            builder.AddAttribute(5, "b-uylanlaivn");
            builder.SetKey(TooltipId);
            builder.AddContent(6, ChildContent);
            builder.CloseElement();
        }

        /// <summary>
        /// On after render, we need to initialize the tooltip if the component is rendered for the first time
        /// </summary>
        /// <param name="firstRender"></param>
        /// <returns></returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JS.InvokeVoidAsync("initTooltip", TooltipId);
            }

            await base.OnAfterRenderAsync(firstRender);
        }
    }
}
