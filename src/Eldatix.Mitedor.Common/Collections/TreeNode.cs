using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.Collections;

/// <summary>
/// A node of a tree: an item, its parent and its children. Enumerating a node yields the node itself and then
/// all nodes below it, depth first.
/// </summary>
public class TreeNode<T> : IEnumerable<TreeNode<T>>
{
    private readonly List<TreeNode<T>> _children = [];

    public TreeNode(T item)
    {
        Item = item;
    }

    public T Item { get; }

    public TreeNode<T>? Parent { get; private set; }

    public IReadOnlyList<TreeNode<T>> Children => _children;

    public TreeNode<T> AddChild(T item) => AddChild(new TreeNode<T>(item));

    public TreeNode<T> AddChild(TreeNode<T> node)
    {
        node.Parent = this;
        _children.Add(node);
        return node;
    }

    /// <summary>
    /// The node of this tree that holds the item, or null.
    /// </summary>
    public TreeNode<T>? GetNodeFromItem(T item) => this.FirstOrDefault(node => EqualityComparer<T>.Default.Equals(node.Item, item));

    public IEnumerator<TreeNode<T>> GetEnumerator()
    {
        yield return this;
        foreach (var descendant in _children.SelectMany(child => child))
        {
            yield return descendant;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
