/*
 * Renders one menu section from a dictionary that maps each top level item to its SnakeIndex.
 * Items are rendered in dictionary order: links become NavMenuLinkTile components, groups become
 * clickable titles that show their children only while open, placeholders become disabled entries,
 * and anything else becomes a separator line. Group open state is kept in the component by a text
 * key, not on the items, so it survives when the provider rebuilds the items. Nested items are
 * rendered recursively with their top level item's SnakeIndex.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// Renders the items of one section (top or bottom) of <see cref="NavMenu"/>: links as <see cref="NavMenuLinkTile"/>, groups that open on a click, separators and placeholders.
    /// </summary>
    public class NavMenuSection : SubscribingComponent
    {
        /// <summary>
        /// The key order decides the render order; the SnakeIndex of a top level item is also
        /// passed to every link inside it.
        /// </summary>
        [Parameter]
        public Dictionary<SnakeIndex, INavMenuItem> NavMenuItems { get; set; } = new();

        // Groups that are open, by title and icon (the items are created anew on each change)
        private readonly HashSet<string> openGroups = new();

        /// <summary>
        /// Removes the key if it is present and adds it otherwise, so each click switches the group
        /// between open and closed.
        /// </summary>
        private void ToggleGroup(string groupKey)
        {
            if (!openGroups.Remove(groupKey))
            {
                openGroups.Add(groupKey);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            foreach (var item in NavMenuItems)
            {
                // A region per item gives each item its own sequence number space, so the fixed
                // numbers in BuildItem do not collide between items.
                builder.OpenRegion(0);
                BuildItem(builder, item.Key, item.Value);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Every item type uses its own sequence numbers, 0 to 32, so a switch of type at one
        /// position is diffed as a different element.
        /// </summary>
        private void BuildItem(RenderTreeBuilder builder, SnakeIndex snakeId, INavMenuItem item)
        {
            switch (item)
            {
                case NavMenuLink link:
                    builder.OpenComponent<NavMenuLinkTile>(0);
                    // Links inside a group get the group's index, not an index of their own.
                    builder.AddComponentParameter(1, "SnakeId", snakeId);
                    builder.AddComponentParameter(2, "HrefLink", link.HrefLink);
                    builder.AddComponentParameter(3, "IconName", link.Icon);
                    builder.AddComponentParameter(4, "Title", (string)R[link.Title]);
                    // An empty HrefLink, the base path, must match exactly; other links match by
                    // prefix, so they stay active on subpages.
                    builder.AddComponentParameter(5, "MatchLink", string.IsNullOrEmpty(link.HrefLink) ? NavLinkMatch.All : NavLinkMatch.Prefix);
                    builder.CloseComponent();
                    break;
                case NavMenuGroup group:
                    // Title plus icon identifies the group across rebuilds; two groups with the
                    // same title and icon share one open state.
                    var groupKey = group.Title + "|" + group.Icon;
                    var isOpen = openGroups.Contains(groupKey);
                    builder.OpenElement(6, "div");
                    // "open" reflects the toggle state; overflow groups get the extra "overflow"
                    // class.
                    builder.AddAttribute(7, "class", "eldatix-sidenav-group" + (isOpen ? " open" : string.Empty) + (group.GroupType == NavMenuGroupType.OverflowItems ? " overflow" : string.Empty));
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "eldatix-sidenav-item eldatix-sidenav-grouptitle");
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(groupKey)));
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "eldatix-sidenav-item-insidecontainer");
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "material-icons side__nav__icon");
                    builder.AddContent(15, group.Icon);
                    builder.CloseElement();
                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "eldatix-sidenav-pagetitle");
                    // An empty title renders nothing instead of being looked up.
                    builder.AddContent(18, string.IsNullOrEmpty(group.Title) ? string.Empty : (string)R[group.Title]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // A closed group renders no child elements at all, not just hidden ones.
                    if (isOpen)
                    {
                        builder.OpenElement(19, "div");
                        builder.AddAttribute(20, "class", "eldatix-sidenav-groupitems");
                        foreach (var child in group.Items)
                        {
                            // Each child gets its own region for the same reason as the top level
                            // items.
                            builder.OpenRegion(21);
                            // The recursion lets groups contain groups to any depth.
                            BuildItem(builder, snakeId, child);
                            builder.CloseRegion();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;
                case NavMenuPlaceholder placeholder:
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "eldatix-sidenav-item disabled");
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "eldatix-sidenav-item-insidecontainer");
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "material-icons side__nav__icon");
                    builder.AddContent(28, placeholder.Icon);
                    builder.CloseElement();
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "eldatix-sidenav-pagetitle");
                    builder.AddContent(31, (string)R[placeholder.Title]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                // Separators and any other item type render as a horizontal rule.
                default:
                    builder.AddMarkupContent(32, "<hr class=\"eldatix-sidenav-separator\">");
                    break;
            }
        }
    }
}
