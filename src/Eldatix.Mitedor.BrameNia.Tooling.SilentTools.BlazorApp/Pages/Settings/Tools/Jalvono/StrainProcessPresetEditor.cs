/*
 * Renders the edit form for one strain process preset: a name box bound to Preset.Name and a
 * slider for Preset.LoadDisplayMaximum between 0 and 1. The current value is shown under the
 * slider as a percentage. Both inputs write straight into the Preset object, so the caller's
 * instance changes in place, and nothing renders while Preset is null. The name box needs a
 * cascading EditContext from an enclosing form.
 */
#pragma warning disable CS8618
using System;
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;

using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class StrainProcessPresetEditor : ComponentBase
    {
        #region AutoProperties

        [Parameter]
        public StrainProcessPreset Preset { get; set; }

        /// <summary>
        /// A random prefix for each instance, so the id/for pairs stay unique when several preset
        /// editors are on one page.
        /// </summary>
        private string uId = Guid.NewGuid().ToString("N");

        #endregion autoproperties

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Preset != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mb-1");
                __builder.OpenElement(2, "label");
                __builder.AddAttribute(3, "for", uId + "-name");
                __builder.AddAttribute(4, "class", "form-label");
                __builder.AddContent(5, "Name");
                __builder.CloseElement();
                __builder.AddMarkupContent(6, "\r\n        ");
                __builder.OpenComponent<InputText>(7);
                __builder.AddComponentParameter(8, "id", (object)(uId + "-name"));
                __builder.AddComponentParameter(9, "class", (object)"form-control");
                __builder.AddComponentParameter(10, "Value", (object)RuntimeHelpers.TypeCheck<string>(Preset.Name));
                __builder.AddComponentParameter(11, "ValueChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, RuntimeHelpers.CreateInferredEventCallback((object)this, __value => Preset.Name = __value, Preset.Name))));
                __builder.AddComponentParameter(12, "ValueExpression", (object)RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<Func<string>>>((() => Preset.Name)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\r\n    ");
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "mb-1");
                __builder.OpenElement(16, "label");
                __builder.AddAttribute(17, "for", uId + "-loadMax");
                __builder.AddAttribute(18, "class", "form-label");
                __builder.AddContent(19, "Load display - maximum");
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\r\n        ");
                __builder.OpenElement(21, "input");
                // The slider limits the value to 0 through 1 in steps of 0.001, which is one tenth
                // of a percent in the text below.
                __builder.AddAttribute(22, "type", "range");
                __builder.AddAttribute(23, "id", uId + "-loadMax");
                __builder.AddAttribute(24, "class", "form-range");
                __builder.AddAttribute(25, "min", "0");
                __builder.AddAttribute(26, "max", "1");
                __builder.AddAttribute(27, "step", "0.001");
                // Formatted with the invariant culture so the slider always gets a dot-decimal
                // value such as "0.25".
                __builder.AddAttribute(28, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Preset.LoadDisplayMaximum, CultureInfo.InvariantCulture));
                // Binding on input rather than change updates the value and the percentage text
                // while the slider is being dragged. The parse uses the same invariant culture as
                // the format.
                __builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, __value => Preset.LoadDisplayMaximum = __value, Preset.LoadDisplayMaximum, CultureInfo.InvariantCulture));
                // Tells the renderer that this event updates the value attribute, so the rendered
                // value stays in step with what the browser already shows.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n        ");
                __builder.OpenElement(31, "small");
                __builder.AddAttribute(32, "class", "text-muted small d-flex justify-content-center");
                // Formatted with the current culture's percent pattern, so 0.25 is shown as 25
                // percent with that culture's decimals and sign placement.
                __builder.AddContent(33, Preset.LoadDisplayMaximum.ToString("P"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }
}
