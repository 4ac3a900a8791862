using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Header
{
    /// <summary>
    /// EldatixHeader is a component that renders an application header with Eldatix logo
    /// </summary>
    public class EldatixHeader : ComponentBase
    {
        /// <summary>
        /// ChildContent is the content of the application header (provided between the component tags) that appear on the left from the BrameNia logo
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Renders the header with the logos and the child content
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "appHeader h-100 w-100 shadow-sm align-items-center");
            builder.AddAttribute(2, "b-p73nhwro3w");
            builder.AddMarkupContent(3, "<img class=\"m-0 p-0 logoImage\" title=\"Eldatix Mitedor\" src=\"/_content/Eldatix.Mitedor.BrameNia.Blazor.Components/images/svg/eldatix_mitedor_logo_black_rgb.svg\" b-p73nhwro3w>\r\n    ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "rightContainer");
            builder.AddAttribute(6, "b-p73nhwro3w");
            builder.AddContent(7, ChildContent);
            builder.AddMarkupContent(8, "\r\n        <img src=\"/_content/Eldatix.Mitedor.BrameNia.Blazor.Components/images/svg/BrameNia_logo_gray800.svg\" class=\"d-inline-block my-0 ms-1 me-3 p-0 brameNiaImg\" alt b-p73nhwro3w>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
