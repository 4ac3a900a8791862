/*
 * Renders one channel as two sibling divs. The first is an info box that hosts
 * GraphChannelStripInfo and toggles its own height when clicked. The second is a graph box in
 * which a filled area and a line are both placed at Value percent in the given colour. Title,
 * Color, IsSubitem and Value are passed unchanged to the info component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.Experimental
{
    public class GraphChannelStrip : ComponentBase
    {
        [Parameter]
        public double Value { get; set; }

        [Parameter]
        public bool IsExtended { get; set; }

        [Parameter]
        public bool IsSubitem { get; set; }

        [Parameter]
        public string Title { get; set; } = string.Empty;


        [Parameter]
        public string Color { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var subClass = IsSubitem ? "sub" : string.Empty;
            // The value is formatted once and shared by both graph elements. For example, 29.3
            // gives "height: 29.3%" and "bottom: 29.3%", so the line sits on the top edge of the
            // filled area.
            var valueText = Value.ToString("F1", CultureInfo.InvariantCulture);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "containerInfo " + subClass);
            // revert-layer leaves the height to the stylesheet, so only an extended strip forces a
            // height of 20em.
            builder.AddAttribute(2, "style", "height: " + (IsExtended ? "20em" : "revert-layer") + ";");
            // The callback is created with this component as receiver, so after the lambda flips
            // IsExtended the strip re-renders and the height style switches.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IsExtended = !IsExtended));
            builder.OpenComponent<GraphChannelStripInfo>(4);
            builder.AddComponentParameter(5, nameof(GraphChannelStripInfo.Title), Title);
            builder.AddComponentParameter(6, nameof(GraphChannelStripInfo.Color), Color);
            builder.AddComponentParameter(7, nameof(GraphChannelStripInfo.IsSubitem), IsSubitem);
            builder.AddComponentParameter(8, nameof(GraphChannelStripInfo.Value), Value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "containerGraph " + subClass);
            builder.AddMarkupContent(11, "<div class=\"containerGraph_bg\"></div>");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "graphLine_area");
            builder.AddAttribute(14, "style", "background-color: " + Color + "; height: " + valueText + "%;");
            builder.CloseElement();
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "graphLine");
            builder.AddAttribute(17, "style", "border-color: " + Color + "; bottom: " + valueText + "%;");
            builder.CloseElement();
            builder.AddMarkupContent(18, "<div class=\"containerGraph_border\"></div>");
            builder.CloseElement();
        }
    }
}
