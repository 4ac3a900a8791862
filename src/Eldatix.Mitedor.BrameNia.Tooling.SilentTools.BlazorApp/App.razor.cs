/*
 * Defines the root component that handles every navigation. A Router scans this assembly for
 * routable components. A matched route renders through RouteView with MainLayout as the default
 * layout. An unmatched address shows a short message inside the same layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public class App : ComponentBase
    {

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
            // The integer sequence numbers 0 to 11 identify render-tree positions for diffing, so
            // each must stay a fixed literal unique within this method.
            __builder.AddComponentParameter(1, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.App).Assembly));
            // Asks the router to favour the more specific template when several route templates
            // match the same address.
            __builder.AddComponentParameter(2, "PreferExactMatches", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Found receives the matched page's RouteData. RouteView renders that page and applies
            // MainLayout only when the page declares no layout of its own.
            __builder.AddAttribute(3, "Found", new Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>((routeData) => (__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(4);
                __builder2.AddComponentParameter(5, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(6, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.MainLayout)));
                __builder2.CloseComponent();
            }
            ));
            // NotFound gets no automatic layout, so an explicit LayoutView wraps the message to
            // keep it inside MainLayout.
            __builder.AddAttribute(7, "NotFound", new Microsoft.AspNetCore.Components.RenderFragment((__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(8);
                __builder2.AddComponentParameter(9, "Layout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.MainLayout)));
                __builder2.AddAttribute(10, "ChildContent", new Microsoft.AspNetCore.Components.RenderFragment((__builder3) => {
                    __builder3.AddMarkupContent(11, "<p>Sorry, there\'s nothing at this address.</p>");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
