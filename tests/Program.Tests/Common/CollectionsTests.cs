/*
 * Tests three collections: TreeNode lookup and enumeration, FixedSizeList trimming, and the change
 * events of ObservableConcurrentDictionary as seen through a read-only wrapper.
 */
using System.Collections.Specialized;
using Eldatix.Mitedor.Common.Collections;

namespace Program.Tests.Common;

public class CollectionsTests
{
    [Fact]
    public void TreeNodeFindsNodesOfItemsBelowItWithTheirParent()
    {
        var root = new TreeNode<int>(1);
        var child = root.AddChild(2);
        child.AddChild(new TreeNode<int>(3));
        root.AddChild(4);

        var found = root.GetNodeFromItem(3);

        Assert.NotNull(found);
        Assert.Same(child, found.Parent);
        Assert.Null(root.GetNodeFromItem(5));
        // Enumeration visits a node before its children, depth first: 1, then 2 and its child 3,
        // then 4.
        Assert.Equal([1, 2, 3, 4], root.Select(node => node.Item));
    }

    [Fact]
    public void FixedSizeListKeepsItsNewestItemsInOrderWhenItShrinks()
    {
        var list = new FixedSizeList<int>(4);
        list.AddRange([1, 2, 3, 4, 5]);

        // Capacity 4 keeps 2, 3, 4, 5 of the five added; shrinking to 3 drops the oldest again,
        // leaving 3, 4, 5.
        list.Size = 3;

        Assert.Equal([3, 4, 5], list.ToArray());
        Assert.Equal(5, list.Last);
    }

    [Fact]
    public void ObservableConcurrentDictionaryReportsAddReplaceAndRemoveOfPairs()
    {
        var dictionary = new ObservableConcurrentDictionary<int, string>();
        var readOnly = new ReadOnlyObservableDictionary<int, string>(dictionary);
        var changes = new List<NotifyCollectionChangedEventArgs>();
        readOnly.CollectionChanged += (_, e) => changes.Add(e);

        Assert.True(dictionary.TryAdd(1, "a"));
        // Adding an existing key fails and raises no event, so only three events are recorded in
        // all.
        Assert.False(dictionary.TryAdd(1, "b"));
        dictionary[1] = "c";
        Assert.True(dictionary.TryRemove(1, out var removed));

        Assert.Equal("c", removed);
        Assert.Equal([NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Remove], changes.Select(e => e.Action));
        Assert.Equal(new KeyValuePair<int, string>(1, "c"), changes[1].NewItems![0]);
        Assert.Equal(new KeyValuePair<int, string>(1, "a"), changes[1].OldItems![0]);
        // The read-only wrapper reflects the underlying dictionary, which is empty after the
        // removal.
        Assert.Empty(readOnly);
    }
}
