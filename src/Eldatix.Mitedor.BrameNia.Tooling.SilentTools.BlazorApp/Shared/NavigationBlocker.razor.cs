/*
 * Wraps a NavigationLock whose handler cancels each internal navigation while IsBlockingEnabled is
 * true, which it is by default.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class NavigationBlocker : ComponentBase
    {
        [Parameter]
        public bool IsBlockingEnabled { get; set; } = true;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavigationLock>(0);
            // The handler reads IsBlockingEnabled at navigation time, so toggling the parameter
            // takes effect without re-registering the lock.
            __builder.AddComponentParameter(1, "OnBeforeInternalNavigation", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Routing.LocationChangingContext>(this, OnBeforeInternalNavigation));
            __builder.CloseComponent();
        }

        private void OnBeforeInternalNavigation(LocationChangingContext context)
        {
            if (IsBlockingEnabled)
            {
                // No handler or confirmation is set for external navigation, so it isn't
                // intercepted here.
                context.PreventNavigation();
            }
        }
    }
}
