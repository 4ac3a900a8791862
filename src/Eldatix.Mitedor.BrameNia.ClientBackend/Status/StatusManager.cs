/*
 * Keeps a lock-guarded list of StatusItem objects, exposed read-only, and raises one Changed event
 * when the list changes or any listed item reports a change. The CollectionChanged handler
 * subscribes to each added item's Changed event and unsubscribes from each removed one, so item
 * notifications are forwarded only while the item is in the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public class StatusManager : IStatusManager
{
    public ReadOnlyObservableCollection<StatusItem> StatusItems { get; }
    public event EventHandler Changed;

    private readonly ObservableCollection<StatusItem> statusItems = [];
    private readonly object lockObject = new();

    public StatusManager() 
    {
        StatusItems = new ReadOnlyObservableCollection<StatusItem>(statusItems);
        statusItems.CollectionChanged += StatusItems_CollectionChanged;
    }

    protected void OnChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void AddStatus(StatusItem statusItem)
    {
        lock (lockObject)
        {
            // Null items and items whose Id already appears in the list are skipped silently.
            if (statusItem != null && !statusItems.ToList().Any(si => si.Id == statusItem.Id))
            {
                statusItems.Add(statusItem);
            }
        }
    }

    public void RemoveStatus(StatusItem statusItem)
    {
        lock (lockObject)
        {
            statusItems.Remove(statusItem);
        }
    }

    public void RemoveStatus(Guid statusId)
    {
        // When no item has the Id, FirstOrDefault yields null and the removal finds nothing to
        // remove.
        RemoveStatus(statusItems.Where(si => si.Id == statusId).FirstOrDefault());
    }

    private void StatusItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Other actions such as Reset, Replace or Move change no subscriptions but still raise
        // Changed.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (var item in e.NewItems)
                    ((StatusItem)item).Changed += StatusItem_Changed;
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var item in e.OldItems)
                    ((StatusItem)item).Changed -= StatusItem_Changed;
                break;
        }
        OnChanged();
    }

    private void StatusItem_Changed(object sender, EventArgs e)
    {
        OnChanged();
    }
}
