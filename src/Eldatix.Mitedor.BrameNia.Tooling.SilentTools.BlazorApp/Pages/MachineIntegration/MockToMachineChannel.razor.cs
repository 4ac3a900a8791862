/*
 * Renders one table row with a channel's index, name and latest value. It keeps that value current
 * by subscribing once to an optional integer observable, then stores each new value and asks the
 * base class to re-render.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Eldatix.Mitedor.BrameNia.Blazor.Components;
    using System;

    public class MockToMachineChannel : SubscribingComponent
    {
        /// <summary>
        /// Last value received from ChannelSource. It is shown in the third cell and stays 0 until
        /// a differing value arrives.
        /// </summary>
        int channelValue = 0;

        [Parameter] public string Name { get; set; } = null!;
        [Parameter] public int? ChannelIndex { get; set; } = null;
        [Parameter] public IObservable<int>? ChannelSource { get; set; } = null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "tr");

            builder.OpenElement(1, "td");
            builder.AddContent(2, ChannelIndex);
            builder.CloseElement();
            builder.AddMarkupContent(3, "\n    ");

            builder.OpenElement(4, "td");
            builder.AddContent(5, Name);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n    ");

            builder.OpenElement(7, "td");
            builder.AddContent(8, channelValue);
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            if (ChannelSource != null)
            {
                // The subscription is made only here, so a ChannelSource that the parent swaps in
                // later is never subscribed. The base class's cancellation token is passed along
                // with the handler.
                ChannelSource.Subscribe(UpdateChannelValue, CancelSubscriptionToken);
            }
        }

        void UpdateChannelValue(int newValue)
        {
            // Equal values are skipped, so repeated emissions cause no re-render. StateHasChanged
            // is dispatched through InvokeAsyncWithCulture rather than called directly.
            if (channelValue != newValue)
            {
                channelValue = newValue;

                InvokeAsyncWithCulture(StateHasChanged);
            }
        }
    }
}
