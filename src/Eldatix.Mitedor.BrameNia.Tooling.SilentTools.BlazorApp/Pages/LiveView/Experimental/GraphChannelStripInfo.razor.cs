/*
 * Renders the text and mini bar for one channel strip: a title, the value as a one-decimal
 * percentage, and a GraphBarSmall with the same colour and value. IsSubitem selects one of two
 * layouts. The main layout colours the title and value text inline. The subitem layout uses muted
 * text, appends " ref." to the title and passes IsSubitem on to the bar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.Experimental
{
    public class GraphChannelStripInfo : ComponentBase
    {
        [Parameter]
        public double Value { get; set; }

        [Parameter]
        public bool IsSubitem { get; set; }

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public string Color { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The invariant culture keeps a dot as the decimal separator; for example, 46.9 is
            // shown as "46.9 %".
            var valueText = Value.ToString("F1", CultureInfo.InvariantCulture);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "infoContainer d-grid h-100 w-100 p-2");
            // The two branches use separate sequence ranges, 2 to 15 and 16 to 29, so switching
            // IsSubitem makes the diff replace the content instead of patching it.
            if (!IsSubitem)
            {
                builder.OpenElement(2, "h8");
                builder.AddAttribute(3, "class", "title");
                builder.AddAttribute(4, "style", "color: " + Color + ";");
                builder.AddContent(5, Title);
                builder.CloseElement();

                builder.OpenElement(6, "h8");
                builder.AddAttribute(7, "class", "value");
                builder.AddAttribute(8, "style", "color: " + Color + ";");
                builder.AddContent(9, valueText);
                builder.AddContent(10, " %");
                builder.CloseElement();

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "graphArea w-100");
                // IsSubitem is not passed here; it is always false in this branch, which matches
                // GraphBarSmall's default.
                builder.OpenComponent<GraphBarSmall>(13);
                builder.AddComponentParameter(14, nameof(GraphBarSmall.Color), Color);
                builder.AddComponentParameter(15, nameof(GraphBarSmall.Value), Value);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(16, "h8");
                builder.AddAttribute(17, "class", "title text-muted");
                builder.AddContent(18, Title);
                // A subitem title reads, for example, "Load ref.", and neither text element gets
                // an inline colour.
                builder.AddContent(19, " ref.");
                builder.CloseElement();

                builder.OpenElement(20, "h8");
                builder.AddAttribute(21, "class", "value text-muted");
                builder.AddContent(22, valueText);
                builder.AddContent(23, " %");
                builder.CloseElement();

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "graphArea w-100");
                builder.OpenComponent<GraphBarSmall>(26);
                builder.AddComponentParameter(27, nameof(GraphBarSmall.Color), Color);
                builder.AddComponentParameter(28, nameof(GraphBarSmall.Value), Value);
                builder.AddComponentParameter(29, nameof(GraphBarSmall.IsSubitem), IsSubitem);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
