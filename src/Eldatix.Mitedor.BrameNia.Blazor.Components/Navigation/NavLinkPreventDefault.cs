using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// A <see cref="NavLink"/> whose click does not navigate by itself: its onclick handler decides (see <see cref="NavMenu"/>).
    /// </summary>
    public class NavLinkPreventDefault : NavLink
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", CssClass);
            builder.AddEventPreventDefaultAttribute(3, "onclick", true);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
