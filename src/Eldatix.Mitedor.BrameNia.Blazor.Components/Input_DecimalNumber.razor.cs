/*
 * Edits a double as free text. The input shows CurrentValueAsString and writes changes back
 * through it. InputBase calls FormatValueAsString and TryParseValueFromString to convert in both
 * directions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class _InputDecimalNumber : InputBase<double>
    {
        [Parameter] public string Format
        {
            get;
            set;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            builder.AddMultipleAttributes(2, AdditionalAttributes);
            builder.AddAttribute(3, "class", CssClass);
            builder.AddAttribute(4, "value", CurrentValueAsString);
            // Binding on onchange rather than oninput means the value is parsed only when the edit
            // is committed, not on every keystroke.
            builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, newValue => CurrentValueAsString = newValue, CurrentValueAsString));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        protected override string FormatValueAsString(double value)
        {
            // A format string the runtime rejects throws FormatException, so the value falls back
            // to the culture's default form. For example, Format "F2" turns 3.14159 into 3.14.
            try
            {
                return value.ToString(Format, CultureInfo.CurrentCulture);
            }
            catch
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }
        }

        protected override bool TryParseValueFromString(string value, out double result, out string validationErrorMessage)
        {
            validationErrorMessage = string.Empty;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result))//NumberStyles any allows alot more chars so we do all the verifications ourself
                return true;
            // This is the fallback for a comma typed in a culture that uses a period. In en-US,
            // "1,5" fails above because Float allows no thousands separators, then becomes "1.5"
            // and parses as 1.5.
            if (double.TryParse(value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out result))//NumberStyles any allows alot more chars so we do all the verifications ourself
                return true;
            result = double.NaN;
            validationErrorMessage = ParsingErrorMessage;
            return false;
        }

        [Parameter] public string ParsingErrorMessage { get; set; } = "Could not parse value as double";
    }
}
