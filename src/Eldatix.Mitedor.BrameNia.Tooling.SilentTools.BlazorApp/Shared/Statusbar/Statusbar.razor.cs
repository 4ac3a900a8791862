/*
 * Renders a row of Status components, one for each item from the injected status manager, followed
 * by ChildContent. The list is rebuilt and reversed on every render, and the manager's Changed
 * event triggers a re-render. The subscription made in OnInitialized is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Statusbar
{
    public class Statusbar : SubscribingComponent
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Paired with the unsubscribe in Dispose.
            statusManager.Changed += StatusManager_Changed;
        }

        private void StatusManager_Changed(object sender, EventArgs e)
        {
            // The re-render goes through InvokeAsyncWithCulture rather than calling
            // StateHasChanged directly. The task is discarded.
            _ = InvokeAsyncWithCulture(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            List<StatusItem> list = statusManager.GetStatusItems().ToList();
            // Reversal puts the last item returned by GetStatusItems first. For [A, B, C] the row
            // shows C, B, A.
            list.Reverse();
            // With no items nothing is rendered, not even ChildContent.
            if (list.Count > 0)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "d-inline-flex place-items-center m-0 p-0 pe-1 statusbar");
                __builder.AddAttribute(2, "b-txjcb2f8gy");
                foreach (StatusItem item in list)
                {
                    if (item != null)
                    {
                        __builder.OpenComponent<Status>(3);
                        __builder.AddComponentParameter(4, "StatusItem", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(item));
                        // Keying by Id keeps each Status component attached to its item when the
                        // order changes. Ids must be unique within the row, because Blazor rejects
                        // duplicate sibling keys.
                        __builder.SetKey(item.Id);
                        __builder.CloseComponent();
                    }
                }

                __builder.AddContent(5, ChildContent);
                __builder.CloseElement();
            }
        }

        [Inject]
        private IScopedStatusManager statusManager { get; set; }

        public override void Dispose()
        {
            // Removes the handler, so the manager no longer calls into this component after
            // disposal.
            statusManager.Changed -= StatusManager_Changed;
            base.Dispose();
        }
    }
}
