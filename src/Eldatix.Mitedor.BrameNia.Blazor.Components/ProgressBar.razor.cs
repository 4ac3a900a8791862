/*
 * Shows a progress bar and label that callers drive through IProgress<double>. Report stores a 0–1
 * fraction and schedules a re-render. BuildRenderTree then turns that fraction into a CSS width
 * and a percentage text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Eldatix.Mitedor.Common.Math;

using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class ProgressBar : ComponentBase, IProgress<double>
    {
        [Parameter] public double Scale { get; set; } = 1;
        [Parameter] public string Description { get; set; }
        [Parameter] public string Unit { get; set; } = "%";

        /// <summary>
        /// Invariant culture keeps a period decimal point in the CSS. For example, Scale 1.5 gives
        /// calc(var(--spacer) * 2 * 1.5).
        /// </summary>
        private string BarSize => "calc(var(--spacer) * 2 * " + Scale.ToString(CultureInfo.InvariantCulture) + ")";
        private double Progress { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // For example, Progress 0.456 gives width 45.60% and label text "46 %" with the
            // default Unit.
            var percent = Progress * 100;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-100");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "progressBar-container");
            builder.AddAttribute(4, "style", "height: " + BarSize);

            builder.OpenElement(5, "div");
            // At zero the bar is hidden, because its min-width would otherwise still show a filled
            // block.
            builder.AddAttribute(6, "class", "progressBar " + (Progress == 0 ? "d-none" : string.Empty));
            builder.AddAttribute(7, "style", "min-width: " + BarSize + "; width: " + percent.ToString("F2", CultureInfo.InvariantCulture) + "%;");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(8, " ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "text-muted text-center small mt-1");
            builder.AddContent(11, string.IsNullOrEmpty(Description) ? "" : Description + " : ");
            builder.AddMarkupContent(12, " ");
            builder.AddContent(13, percent.ToString("F0", CultureInfo.InvariantCulture) + " " + Unit);
            builder.CloseElement();

            builder.CloseElement();
        }

        public void Report(double newValue)
        {
            this.Progress = newValue.SetBetween(0, 1);
            // InvokeAsync moves the re-render onto the renderer's context, since Report may be
            // called from another thread.
            InvokeAsync(StateHasChanged);
        }
    }
}
