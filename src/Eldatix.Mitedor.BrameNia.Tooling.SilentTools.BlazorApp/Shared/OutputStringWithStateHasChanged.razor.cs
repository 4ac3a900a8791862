/*
 * Shows the latest value from an observable as text through ValueFormatter, or PlaceholderValue
 * until a value arrives. It subscribes on initialization, resubscribes when a different observable
 * is passed in and disposes the subscription on dispose, and each value requests a re-render.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class OutputStringWithStateHasChanged<T> : SubscribingComponent
    {
        [Parameter]
        public string PlaceholderValue { get; set; } = null!;
        private string? DisplayedValue { get; set; }
        [Parameter]
        public IObservable<T>? ValueObservable { get; set; }
        [Parameter]
        public required Func<T, string> ValueFormatter { get; set; }

        IDisposable? subscription = null;
        /// <summary>
        /// Holds the observable behind the current subscription; the change check compares
        /// references.
        /// </summary>
        IObservable<T>? oldObservable = null;

        protected override void OnInitialized()
        {
            oldObservable = ValueObservable;
            subscription = ValueObservable?.Subscribe(OnValue);
            base.OnInitialized();
        }

        protected override void OnParametersSet()
        {
            if (oldObservable != ValueObservable)
            {
                // The old subscription is dropped before the new one, so a replaced observable no
                // longer updates the text, while DisplayedValue keeps its last value until the new
                // source emits.
                subscription?.Dispose();
                subscription = null;
                oldObservable = ValueObservable;
                subscription = ValueObservable?.Subscribe(OnValue);
            }
            base.OnParametersSet();
        }

        private void OnValue(T value)
        {
            DisplayedValue = ValueFormatter(value);
            InvokeAsyncWithCulture(StateHasChanged);
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddContent(0, DisplayedValue ?? PlaceholderValue);
        }

        public override void Dispose()
        {
            subscription?.Dispose();
            subscription = null;
            base.Dispose();
        }
    }
}
