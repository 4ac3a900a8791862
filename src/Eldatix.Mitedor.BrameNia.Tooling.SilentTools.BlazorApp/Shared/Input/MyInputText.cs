/*
 * Renders a text input that writes its value back on every keystroke and can be focused from code.
 * The element reference is captured during rendering and passed to the JavaScript function
 * blazorFocus, so FocusAsync only works once the component has rendered.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class MyInputText : InputText
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        private ElementReference inputElement;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "input");
            __builder.AddMultipleAttributes(1, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(AdditionalAttributes));
            __builder.AddAttribute(2, "class", CssClass);
            __builder.AddAttribute(3, "value", CurrentValue);
            // Bound to oninput rather than onchange, so the bound value updates while typing
            // instead of when the field is left.
            __builder.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, __value => CurrentValueAsString = __value, CurrentValueAsString, null));
            __builder.AddElementReferenceCapture(5, __value => inputElement = __value);
            __builder.CloseElement();
        }

        public async ValueTask FocusAsync()
        {
            // Calls a globally defined JavaScript function named blazorFocus, passing the captured
            // element.
            await JSRuntime.InvokeVoidAsync("blazorFocus", inputElement);
        }
    }
}
