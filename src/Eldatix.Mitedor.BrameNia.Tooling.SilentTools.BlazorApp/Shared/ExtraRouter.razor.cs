/*
 * Sets up routing over the assembly that contains App. Matched pages render with CleanLayout as
 * their default layout when a page names none. Unmatched addresses show a fixed message inside the
 * same layout.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using RouteData = Microsoft.AspNetCore.Components.RouteData;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class ExtraRouter : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
            // The router supplies routeData for each match, and RouteView uses it to create the
            // matched component with its route parameters.
            __builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<RouteData>)((routeData) => {
                return (__builder2) => {
                    __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
                    __builder2.AddComponentParameter(4, "RouteData", routeData);
                    __builder2.AddComponentParameter(5, "DefaultLayout", typeof(CleanLayout));
                    __builder2.CloseComponent();
                };
            }
            ));
            // LayoutView wraps the not-found message so it still appears inside CleanLayout. The
            // text is hard-coded and not taken from localized resources.
            __builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(7);
                __builder2.AddComponentParameter(8, "Layout", typeof(CleanLayout));
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(10, "<p>Sorry, there's nothing at this address.</p>");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
