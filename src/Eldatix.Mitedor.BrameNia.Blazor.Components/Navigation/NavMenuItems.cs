using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    public enum NavMenuItemType
    {
        Link,
        Group,
        Separator,
        Placeholder
    }

    public enum NavMenuGroupType
    {
        /// <summary>A group that opens and closes in place.</summary>
        Collapsible,
        /// <summary>The items that do not fit into the menu.</summary>
        OverflowItems
    }

    /// <summary>
    /// An item of <see cref="NavMenu"/>. Titles are localization keys.
    /// </summary>
    public interface INavMenuItem
    {
        NavMenuItemType ItemType { get; }

        string Title { get; }

        string Icon { get; }
    }

    public class NavMenuLink : INavMenuItem
    {
        public NavMenuLink(string title, string icon, string hrefLink)
        {
            Title = title;
            Icon = icon;
            HrefLink = hrefLink;
        }

        public NavMenuItemType ItemType => NavMenuItemType.Link;

        public string Title { get; }

        public string Icon { get; }

        /// <summary>Path relative to the base URL.</summary>
        public string HrefLink { get; }
    }

    public class NavMenuGroup : INavMenuItem
    {
        public NavMenuGroup(string title, string icon, NavMenuGroupType groupType, INavMenuItem[] items)
        {
            Title = title;
            Icon = icon;
            GroupType = groupType;
            Items = items;
        }

        public NavMenuItemType ItemType => NavMenuItemType.Group;

        public string Title { get; }

        public string Icon { get; }

        public NavMenuGroupType GroupType { get; }

        public INavMenuItem[] Items { get; }
    }

    public class NavMenuSeparator : INavMenuItem
    {
        public NavMenuItemType ItemType => NavMenuItemType.Separator;

        public string Title => string.Empty;

        public string Icon => string.Empty;
    }

    /// <summary>A page that is not available now, shown disabled.</summary>
    public class NavMenuPlaceholder : INavMenuItem
    {
        public NavMenuPlaceholder(string title, string icon)
        {
            Title = title;
            Icon = icon;
        }

        public NavMenuItemType ItemType => NavMenuItemType.Placeholder;

        public string Title { get; }

        public string Icon { get; }
    }

    /// <summary>
    /// Position of a top level item in <see cref="NavMenu"/>, from the top; -1 where no item is active.
    /// </summary>
    public readonly record struct SnakeIndex(int Index) : IComparable<SnakeIndex>
    {
        public int CompareTo(SnakeIndex other) => Index.CompareTo(other.Index);

        public static bool operator <(SnakeIndex left, SnakeIndex right) => left.Index < right.Index;

        public static bool operator >(SnakeIndex left, SnakeIndex right) => left.Index > right.Index;
    }

    public static class NavMenuItemExtensions
    {
        /// <summary>
        /// The items and, depth first, the items of their groups.
        /// </summary>
        public static IEnumerable<INavMenuItem> GetAll(this IEnumerable<INavMenuItem> items)
        {
            foreach (var item in items)
            {
                yield return item;
                if (item is NavMenuGroup group)
                {
                    foreach (var child in group.Items.GetAll())
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// The index of the item that links to <paramref name="relativeUri"/> itself or through its group; -1 where none does.
        /// </summary>
        public static SnakeIndex GetSnakeIndexFromRelativeUri(this IDictionary<SnakeIndex, INavMenuItem> items, string relativeUri)
        {
            var path = relativeUri.Split('?', '#')[0];
            foreach (var item in items)
            {
                if (new[] { item.Value }.GetAll().OfType<NavMenuLink>().Any(link => string.Equals(link.HrefLink, path, StringComparison.OrdinalIgnoreCase)))
                {
                    return item.Key;
                }
            }
            return new SnakeIndex(-1);
        }
    }
}
