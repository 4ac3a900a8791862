/*
 * Renders a positioned popover menu item as a hand-built render tree: an icon header that toggles
 * the panel, a divider, and a panel holding the child content, with the divider and panel hidden
 * via d-none while closed. Opening creates one DotNetObjectReference to this component and passes
 * it to script, together with ClosePopover's name and the element id, so script can call back to
 * set IsOpen to false. Disposal hands that reference to script before releasing it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public class ReportViewerMenuItem : SubscribingComponent, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime JS { get; set; }

        private DotNetObjectReference<ReportViewerMenuItem>? dotNetReference = null;

        [Parameter]
        public bool IsHidden { get; set; } = false;
        [Parameter]
        public bool IsOpen { get; set; } = false;

        [Parameter]
        public bool IsIconOnly { get; set; } = false;

        [Parameter]
        public int Placement { get; set; } = 0;
        [Parameter]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Parameter]
        public string Icon { get; set; } = "emergency";

        [Parameter]
        public EventCallback OnClick { get; set; }

        [Parameter]
        public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", ID);
            builder.AddAttribute(2, "class", "noExit graphViewPlaceInfo position-absolute " + (IsOpen ? "active shadow-lg" : string.Empty) + " " + (IsHidden ? "d-none" : string.Empty));
            // Each placement step shifts the item 44px further from the right edge; Placement 2
            // gives "right: calc(var(--spacer) * 1 + 88px);".
            builder.AddAttribute(3, "style", "right: calc(var(--spacer) * 1 + " + (44 * Placement).ToString() + "px);");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "w-100 text-end " + (IsOpen ? "exit" : string.Empty));
            // Only clicks on the header row run ToggleOpen; clicks inside the content panel do
            // not.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "material-icons icon-pushable " + (IsOpen ? "exit" : string.Empty));
            builder.AddContent(9, Icon);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(10, "\n    ");
            builder.OpenElement(11, "hr");
            builder.AddAttribute(12, "class", "mt-0 mx-2 " + (IsOpen ? string.Empty : "d-none"));
            builder.AddAttribute(13, "style", "opacity: 0.075;");
            builder.CloseElement();

            builder.AddMarkupContent(14, "\n    ");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "p-3 pt-0 " + (IsOpen ? string.Empty : "d-none"));
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "d-grid text-muted selectorContainer");
            builder.AddContent(19, ChildContent);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        public void ToggleOpen()
        {
            // Icon-only items never change IsOpen or register with script; they only raise OnClick
            // below.
            if (!IsIconOnly)
            {
                IsOpen = !IsOpen;
                if (IsOpen)
                {
                    // The reference is created on the first open and reused on later opens, so
                    // every reopen passes the same reference.
                    dotNetReference ??= DotNetObjectReference.Create(this);
                    // The returned task is discarded, so toggling does not wait for the script
                    // call to finish.
                    _ = JS.InvokeVoidAsync("activateclickOutsideTrigger", dotNetReference, nameof(ClosePopover), ID);
                }
                InvokeAsyncWithCulture(StateHasChanged);
            }

            // Raised on every click, after any state change, whether or not the item toggled.
            OnClick.InvokeAsync();
        }

        /// <summary>
        /// Called from script through the reference registered in ToggleOpen; it only ever closes
        /// the item, so repeated calls leave it closed.
        /// </summary>
        [JSInvokable]
        public void ClosePopover()
        {
            IsOpen = false;
            InvokeAsyncWithCulture(StateHasChanged);
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The reference exists only if the item was ever opened, so items that were never
            // opened skip the script call and go straight to Dispose.
            if (dotNetReference != null)
            {
                await JS.InvokeVoidAsync("addDisposedDotNetObject", dotNetReference);
                dotNetReference?.Dispose();
            }
            Dispose();
        }
    }
}
