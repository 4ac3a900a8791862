/*
 * Renders child content in a wrapper next to a copy icon. Clicking the icon loads a JavaScript
 * module and passes it the captured content element to copy. The render tree fills
 * _contentElement, which CopyAsync later reads, so copying works only after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class CopyToClipboard : ComponentBase
    {
        private ElementReference _contentElement;

        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string CopyButtonClass { get; set; }
        [Parameter] public bool IsChildContentHidden { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
        [Inject] private IJSRuntime JS { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Read out so a caller's class is merged with copy-container. The attribute at
            // sequence 2 replaces the one copied at sequence 1. With no class, extraClass is null
            // and the result is "copy-container ".
            var extraClass = AdditionalAttributes?.GetValueOrDefault("class")?.ToString();

            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", "copy-container " + extraClass);

            builder.OpenElement(3, "div");
            // Hidden content stays in the DOM, so the element reference still exists for copying.
            builder.AddAttribute(4, "class", (IsChildContentHidden ? " d-none " : " ") + "  copy-content");
            builder.AddElementReferenceCapture(5, element => _contentElement = element);
            builder.AddContent(6, ChildContent);
            builder.CloseElement();

            builder.AddMarkupContent(7, " ");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "copy-button material-icons ms-1 " + CopyButtonClass);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
            builder.AddContent(11, "content_copy");
            builder.CloseElement();

            builder.CloseElement();
        }

        private async Task CopyAsync()
        {
            // The module is imported on every click and disposed afterwards, so no JS reference
            // outlives the call.
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Eldatix.Mitedor.BrameNia.Blazor.Components/CopyToClipboard.razor.js");
            await module.InvokeVoidAsync("copyTextContentToClipboard", _contentElement);
            await module.DisposeAsync();
        }
    }
}
