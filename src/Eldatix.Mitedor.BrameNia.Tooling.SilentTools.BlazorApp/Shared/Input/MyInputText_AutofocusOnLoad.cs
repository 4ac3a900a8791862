/*
 * Renders a text input bound to the form value like InputText, and moves keyboard focus into it
 * once, after it first appears. The render tree captures the element reference that the
 * after-render step then focuses.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class MyInputText_AutofocusOnLoad : InputText
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        private ElementReference inputElement;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "input");
            __builder.AddMultipleAttributes(1, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(AdditionalAttributes));
            __builder.AddAttribute(2, "class", CssClass);
            __builder.AddAttribute(3, "value", CurrentValue);
            // Each keystroke writes the typed text through CurrentValueAsString, so the form model
            // updates on input rather than on change.
            __builder.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, __value => CurrentValueAsString = __value, CurrentValueAsString, null));
            __builder.AddElementReferenceCapture(5, __value => inputElement = __value);
            __builder.CloseElement();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // inputElement is only filled once the element exists in the browser, so focusing has
            // to wait until after render, and doing it only the first time keeps later re-renders
            // caused by typing from refocusing.
            if (firstRender)
                await inputElement.FocusAsync();

            await base.OnAfterRenderAsync(firstRender);
        }
    }
}
