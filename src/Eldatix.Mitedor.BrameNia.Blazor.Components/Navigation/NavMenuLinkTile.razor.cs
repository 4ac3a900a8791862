/*
 * Renders one side-navigation tile as a NavLinkPreventDefault that holds a background div, an icon
 * and title row, and any extra child content. Clicking the tile passes HrefLink to the cascaded
 * HandleNavigation callback rather than navigating itself. OnParametersSet compares this tile's
 * SnakeId with the cascaded active and previous ids to decide whether the background div gets the
 * onTop class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;

public class NavMenuLinkTile : ComponentBase
{
    [Parameter]
    public string HrefLink { get; set; } = string.Empty;
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Parameter]
    public SnakeIndex SnakeId { get; set; }
    [CascadingParameter(Name = "ActiveSnakeId")]
    public SnakeIndex ActiveSnakeId { get; set; }
    [CascadingParameter(Name = "PreviousSnakeId")]
    public SnakeIndex PreviousSnakeId { get; set; }
    [Parameter]
    public string IconName { get; set; }
    [Parameter]
    public string Title { get; set; }
    [Parameter]
    public NavLinkMatch MatchLink { get; set; }
    [CascadingParameter(Name = "HandleNavigation")]
    public EventCallback<string> HandleNavigation { get; set; }

    private bool _isOnTop;

    private async Task HandleClickAsync()
    {
        await HandleNavigation.InvokeAsync(HrefLink);
    }
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // The tile is on top when the active id is below this tile's id, or when this tile is the
        // active one and the previous id was below it. For SnakeId 3, active 2 gives true, active
        // 3 with previous 1 gives true, active 3 with previous 5 gives false, and active 4 gives
        // false.
        _isOnTop = ActiveSnakeId < SnakeId || (ActiveSnakeId == SnakeId && PreviousSnakeId < SnakeId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavLinkPreventDefault>(0);
        builder.AddComponentParameter(1, "class", "eldatix-sidenav-item d-grid");
        builder.AddComponentParameter(2, "href", HrefLink);
        builder.AddComponentParameter(3, "Match", MatchLink);
        builder.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "div");
            // The onTop class is the only part of the markup that depends on the snake ids.
            content.AddAttribute(7, "class", "eldatix-sidenav-item-bg" + (_isOnTop ? " onTop" : string.Empty));
            content.CloseElement();

            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "eldatix-sidenav-item-insidecontainer");

            content.OpenElement(13, "span");
            content.AddAttribute(14, "class", "material-icons side__nav__icon");
            content.AddContent(16, IconName);
            content.CloseElement();

            content.OpenElement(18, "span");
            content.AddAttribute(19, "class", "eldatix-sidenav-pagetitle");
            content.AddContent(21, Title);
            content.CloseElement();

            content.CloseElement();

            // ChildContent comes after the inner container, as a sibling of the background and
            // container divs inside the link.
            content.AddContent(23, ChildContent);
        }));
        builder.CloseComponent();
    }
}
