/*
 * Shows a tool carrier's name and its latest actual feed as a two-cell grid row. OnInitialized
 * subscribes to ActualFeedSource with the base CancelSubscriptionToken, and each pushed value is
 * stored in actualFeed for BuildRenderTree to read. No re-render is requested when a value
 * arrives.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    public class MachineFeed : SubscribingComponent
    {
        [Parameter]
        public required ToolCarrier ToolCarrier { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-grid axis-grid");
            builder.AddAttribute(2, "b-s906i4jq36");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "b-s906i4jq36");
            builder.AddContent(5, ToolCarrier.Name);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n    ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "monospace text-end");
            builder.AddAttribute(9, "b-s906i4jq36");
            // F0 rounds to a whole number, so 1234.6 shows as "1235", and a missing value shows as
            // empty text.
            builder.AddContent(10, actualFeed.HasValue ? actualFeed.Value.ToString("F0") : "");
            builder.CloseElement();
            builder.CloseElement();
        }


        #region Lifecycle
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The subscription is made without a null check, so ToolCarrier.ActualFeedSource must
            // be set before initialization.
            ToolCarrier.ActualFeedSource.Subscribe(f => actualFeed = f, CancelSubscriptionToken);
        }

        private double? actualFeed;
        #endregion
    }
}
