/*
 * Invokes a named JavaScript function once after the first render and renders nothing itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class JSRunner_OnAfterRender : ComponentBase
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;
        [Parameter, EditorRequired]
        public string JsReference { get; set; } = null!;
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // A null or empty reference skips the call entirely.
            if (firstRender && ! string.IsNullOrEmpty(JsReference))
            {
                // The task is discarded, so rendering doesn't wait for the call and its failures
                // aren't observed here.
                _ = JSRuntime.InvokeVoidAsync(JsReference);
            }
            return base.OnAfterRenderAsync(firstRender);
        }
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
    }
}
