using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class Popover : SubscribingComponent, IAsyncDisposable
    {
        private DotNetObjectReference<Popover> dotNetReference;
        private IReadOnlyList<string> parentItemIdList;

        public bool IsActive { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string Id { get; set; } = $"popover_{Guid.NewGuid()}";
        [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [CascadingParameter(Name = "SubItemIdList")] public List<string> SubItemIdList { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (IsActive)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "id", Id);
                builder.AddAttribute(2, "class", "sc-popover-container position-absolute");

                builder.OpenElement(3, "div");
                builder.AddMultipleAttributes(4, AdditionalAttributes);
                builder.AddContent(5, ChildContent);
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        public void ToggleActive()
        {
            if (IsActive)
            {
                if (CheckIfShouldClose() == false)
                {// The item should not be closed, just return
                    return;
                }
                
            }
            IsActive = !IsActive;
            if (IsActive)
            {
                dotNetReference ??= DotNetObjectReference.Create(this);
                JS.InvokeVoidAsync("activateclickOutsideTrigger", dotNetReference, "ClosePopover", "popoverWindow_settings");

                if(SubItemIdList is not null)
                {//There is an cascading value to list of all open popovers
                    if(SubItemIdList.Count > 0)
                    {//Get all popovers that declare parents to this popover, we need this list so that we can verify if a click is on a parent to this on or not
                        parentItemIdList = SubItemIdList.Except(new[] { Id }).ToList().AsReadOnly();
                    }
                    if (SubItemIdList.Contains(Id) == false)
                    {//Add this popover to the list of all open popovers
                        SubItemIdList.Add(Id);
                    }
                }
            }
            else
            {//Remove all open popover helping controls
                SubItemIdList?.Remove(Id);
            }
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Called from javascript to close this popover if all criteria to close it is full filled.
        /// See https://learn.microsoft.com/en-us/aspnet/core/security/blazor/security-concerns?view=aspnetcore-3.1#mitigate-js-interop-threats-in-net-code
        /// </summary>
        [JSInvokable]
        public void ClosePopover()
        {//Called from java script when the user click outside this component.
            if (CheckIfShouldClose())
            {
                SubItemIdList?.Remove(Id);
                IsActive = false;
                InvokeAsyncWithCulture(StateHasChanged);
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, "Closing Popover with id {0} from click outside", Id);
                }
            }
            else
            {
                JS.InvokeVoidAsync("activateclickOutsideTrigger", dotNetReference, "ClosePopover", "popoverWindow_settings");
            }
        }

        private bool CheckIfShouldClose()
        {
            if (SubItemIdList is null || SubItemIdList.Count == 0 ||
                (SubItemIdList.Count == 1 && SubItemIdList[0] == Id))
            {//This popover was not clicked on so close it
                return true;
            }

            if (parentItemIdList is not null && parentItemIdList.Count > 0)
            {//Parent items have been set for this item
                var listOfUnknownProtectedParents = SubItemIdList.Except(parentItemIdList).ToList();
                if (listOfUnknownProtectedParents.Count == 1 && 
                    listOfUnknownProtectedParents[0] == Id)
                {//The popover was clicked that is not previously protected, close it
                    return true;
                }
            }
            return false;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if(dotNetReference is not null)
            {
                try
                {
                    await JS.InvokeVoidAsync("addDisposedDotNetObject", dotNetReference);
                }catch(JSDisconnectedException) { }
                
                dotNetReference?.Dispose();
            }
            SubItemIdList?.Remove(Id);
            base.Dispose();
        }
    }
}
