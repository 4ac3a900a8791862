/*
 * Renders a span holding a link that shows a backspace icon followed by any child content;
 * clicking the link calls the page's JavaScript function goBack through the injected runtime.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class BackButton : ComponentBase
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "min-content pt-1");
            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(4, "<span class=\"btn border-0 text-light material-icons\">keyboard_backspace</span>\r\n        ");
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Returns void, so the click callback finishes without awaiting the JavaScript call. A
        /// goBack function must exist on the page, or the interop call throws.
        /// </summary>
        private async void GoBack()
        {
            await JSRuntime.InvokeVoidAsync("goBack");
        }
    }
}
