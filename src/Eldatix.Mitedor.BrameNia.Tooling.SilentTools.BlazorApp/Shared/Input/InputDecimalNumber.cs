/*
 * Renders a text input for a double that accepts numbers typed in the current culture, in
 * invariant form, or with a comma or spaces, and keeps unparseable text on screen. Committing the
 * field sets CurrentValueAsString, which makes InputBase call TryParseValueFromString. That method
 * tries three parses in order and, when all fail, stores the raw text in fallback. When the
 * unchanged value is formatted again, FormatValueAsString finds it equal to oldValue and returns
 * fallback, so the user's text is not replaced by the last good number.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class InputDecimalNumber : InputBase<double>
    {
        /// <summary>
        /// A cascading value with this name replaces the default text, which becomes the validation
        /// message when every parse fails.
        /// </summary>
        [CascadingParameter(Name = nameof(ParsingErrorMessage))]
        private string ParsingErrorMessage { get; set; } = "Could not parse value as double";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenElement(0, "input");
            __builder.AddAttribute(1, "type", "text");
            __builder.AddAttribute(2, "inputmode", "numeric");
            // Allows an optional ASCII or Unicode minus, a dot or comma, and an exponent, but only
            // as a browser hint; the value is actually checked by TryParseValueFromString.
            __builder.AddAttribute(3, "pattern", "(-|−)?[0-9]*(.|,)?[0-9]*e?(-|−)?[0-9]*");
            __builder.AddMultipleAttributes(4, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(AdditionalAttributes));
            __builder.AddAttribute(5, "class", CssClass);
            __builder.AddAttribute(6, "value", BindConverter.FormatValue(CurrentValueAsString, null));
            // Binding to onchange parses once when the field is committed, not on every keystroke.
            __builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, __value => CurrentValueAsString = __value, CurrentValueAsString, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
        } 

        [Parameter]
        public string Format { get; set; } = null!;

        double oldValue = default(double);

        protected override string FormatValueAsString(double value)
        {
            // Example: typing "abc" leaves the value at 2.5 and fallback at "abc", so formatting
            // 2.5 again returns "abc" rather than "2.5".
            if (value == oldValue && !string.IsNullOrEmpty(fallback))
                return fallback;

            oldValue = value;

            try
            {
                return value.ToString(Format, CultureInfo.CurrentCulture);
            }
            catch
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }
        }

        string fallback = default!;

        protected override bool TryParseValueFromString(string value, out double result, out string validationErrorMessage)
        {
            validationErrorMessage = string.Empty;

            // Current culture first, then invariant, then the character replacements; each success
            // clears fallback so the next format shows the number.
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out result)) {
                this.fallback = string.Empty;
                return true;
            }
            else if (double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                this.fallback = string.Empty;
                return true;
            }
            else if (this.TryReplaceAndParseInvariant(value, out result))
            {
                this.fallback = string.Empty;
                return true;
            }
            else
            {
                // Kept so the next format of the same value redisplays the rejected text instead
                // of the number.
                fallback = value ?? string.Empty;
                result = double.NaN;
                validationErrorMessage = ParsingErrorMessage;
                return false;
            }            
        }

        private bool TryReplaceAndParseInvariant(string value, out double result)
        {
            System.Globalization.NumberFormatInfo culture = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            System.Globalization.NumberFormatInfo invariant = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

            // Example in en-US: "1 234,5" fails both plain parses because Float allows no group
            // separators; removing spaces and turning the comma into a dot gives "1234.5", which
            // parses to 1234.5. A null value stays null and TryParse returns false.
            return double.TryParse(value?.Replace(" ", "")
                .Replace(culture.NegativeSign, invariant.NegativeSign)
                .Replace(culture.NumberDecimalSeparator, invariant.NumberDecimalSeparator)
                .Replace(",", "."), NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }
    }
}
