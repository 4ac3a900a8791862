/*
 * Renders a column of four labelled number inputs for the tool check settings. Each input shows
 * the setting's current value, and on change it parses the text and writes the result back through
 * the setter lambda passed to AddNumber.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Edits the tool check settings (<see cref="ToolCheckSettings"/>) that the compare and result views use.
    /// </summary>
    public class ToolStatusChecker_DeveloperSettings : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-grid gap-1 small text-muted");
            AddNumber(builder, "Frequency low (Hz)", ToolCheckSettings.FrequencyLow, value => ToolCheckSettings.FrequencyLow = value);
            AddNumber(builder, "Frequency high (Hz)", ToolCheckSettings.FrequencyHigh, value => ToolCheckSettings.FrequencyHigh = value);
            AddNumber(builder, "Acceptance threshold", ToolCheckSettings.ResultAcceptanceThreshold, value => ToolCheckSettings.ResultAcceptanceThreshold = value);
            // HitAmount is an int, so the cast truncates toward zero: an entry of 3.9 is stored as
            // 3.
            AddNumber(builder, "Hit amount", ToolCheckSettings.HitAmount, value => ToolCheckSettings.HitAmount = (int)value);
            builder.CloseElement();
        }

        private void AddNumber(RenderTreeBuilder builder, string label, double value, Action<double> setValue)
        {
            builder.OpenElement(2, "label");
            builder.AddContent(3, label);
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "number");
            builder.AddAttribute(6, "class", "form-control form-control-sm");
            // The invariant culture writes a point decimal separator, so 0.85 renders as "0.85" on
            // any server culture and matches the parse in the change handler.
            builder.AddAttribute(7, "value", value.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Empty or unparseable text is ignored and the setting keeps its value.
                // NumberStyles.Float also accepts exponents such as "1e3".
                if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    setValue(parsed);
                }
            }));
            // This closes the input and then the label, so each input sits inside its label.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
