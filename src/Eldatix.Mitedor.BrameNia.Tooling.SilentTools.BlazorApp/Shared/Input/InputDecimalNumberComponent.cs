/*
 * Wraps InputDecimalNumber in its own EditForm so a number can be edited and validated without the
 * parent providing a form. Edits go only into the private value field; the parent's ValueChanged
 * is raised on a valid submit or when the input loses focus and validation passes. ShouldRender
 * compares value and format with their last rendered copies, treating doubles within 10 units of
 * bit distance as equal, so tiny floating differences cause no re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Linq.Expressions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class InputDecimalNumberComponent : ComponentBase
    {
        /// <summary>
        /// Copies of the parameters taken in OnParametersSet; value also receives the child's edits
        /// before they are passed up.
        /// </summary>
        string format = null!;
        /// <summary>
        /// Format and value as of the last ShouldRender call, which also updates them.
        /// </summary>
        string lastFormat = null!;

        double value;

        [Parameter]
        public double Value { get; set; }

        [Parameter]
        public EventCallback<double> ValueChanged { get; set; }

        [Parameter]
        public string Format { get; set; } = null!;

        double lastValue;

        /// <summary>
        /// Created once, from the first Value, and not recreated when Value changes later.
        /// </summary>
        private EditContext editContext = null!;

        protected override void OnParametersSet()
        {
            value = Value;
            format = Format;

            if (editContext == null)
            {
                editContext = new EditContext(value);                
            }
        }

        protected override bool ShouldRender()
        {
            double lastValue = this.lastValue;
            this.lastValue = value;
            string lastFormat = this.lastFormat;
            this.lastFormat = format;

            // Example: 1.0 and 1.0000000000000002 differ by one in their bit patterns, so they
            // count as equal and no render happens.
            return !NearEquals(this.lastValue, lastValue, 10) || this.lastFormat != lastFormat;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<EditForm>(0);
            __builder.AddComponentParameter(1, "EditContext", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.Forms.EditContext>(editContext));
            // Enter inside the form submits it, and the current value is pushed to the parent.
            __builder.AddComponentParameter(2, "OnValidSubmit", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, () => ValueChanged.InvokeAsync(value))));
            __builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(4);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(5, "    \r\n    ");
                __builder2.OpenComponent<InputDecimalNumber>(6);
                __builder2.AddComponentParameter(7, "class", "form-control");
                // Goes to the inner input through its extra attributes, so leaving the field
                // triggers LostFocus.
                __builder2.AddComponentParameter(8, "onfocusout", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, LostFocus));
                __builder2.AddComponentParameter(9, "Format", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Format));
                __builder2.AddComponentParameter(10, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Double>(value));
                // The child's changes update only this component's value field; the parent hears
                // of them through LostFocus or submit.
                __builder2.AddComponentParameter(11, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Double>>(EventCallback.Factory.Create<double>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => value = __value, value))));
                __builder2.AddComponentParameter(12, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Double>>>(() => value));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(13, "\r\n    ");
                __builder2.OpenComponent<ValidationMessage<double>>(14);
                __builder2.AddComponentParameter(15, "For", (Expression<Func<double>>)(() => value));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        public void LostFocus()
        {
            // Validate returns true only when the edit context holds no messages, so a value that
            // failed to parse is not pushed up.
            if (editContext?.Validate() ?? false)
                _ = ValueChanged.InvokeAsync(value);
        }

        public bool NearEquals(double value1, double value2, int units)
        {
            long lValue1 = BitConverter.DoubleToInt64Bits(value1);
            long lValue2 = BitConverter.DoubleToInt64Bits(value2);
            // If the signs are different, return false except for +0 and -0.
            if ((lValue1 >> 63) != (lValue2 >> 63))
            {
                return (value1 == value2);
            }

            // The bit patterns of same-signed doubles are ordered like their values, so this
            // difference counts the representable doubles between them; units is the largest gap
            // still treated as equal.
            var diff = Math.Abs(lValue1 - lValue2);
            if (diff <= units)
            {
                return true;
            }
            return false;
        }
    }
}
