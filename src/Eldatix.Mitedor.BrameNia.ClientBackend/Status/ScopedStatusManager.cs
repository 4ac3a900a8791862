/*
 * Keeps a local observable list of status items alongside the global status manager. Items from
 * the current tool's ActiveStatuses are mirrored into it, following both tool switches and changes
 * to the tool's list, and other items can be added by hand. It raises its own Changed whenever the
 * global manager does, the local list changes, a local item raises Changed, or the selection is
 * set. The selection is cleared when the selected item leaves either the local or the global list.
 * Readers get global items followed by local ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

/// <summary>
/// <para>
/// StatusManager that combines status item from global service and tool specific service.
/// The following status items are included in <see cref="ScopedStatusManager"/> and are otherwise not accessible from the
/// <see cref="IStatusManager"/> interface:
/// </para>
/// <list type="bullet">
/// <item>Selected StatusItem</item>
/// <item>StatusItems from currently selected tool</item>
/// <item>StatusItems added manually</item>
/// </list>
/// </summary>
public class ScopedStatusManager : IScopedStatusManager, IDisposable
{
    private readonly IStatusManager statusManager;
    private readonly ICurrentToolService currentToolService;
    public ReadOnlyObservableCollection<StatusItem> StatusItems { get; }
    public event EventHandler Changed;
    /// <summary>
    /// Backing list for StatusItems. The Add, Remove and Get methods read and write it under
    /// lockObject.
    /// </summary>
    private readonly ObservableCollection<StatusItem> statusItems = [];
    private readonly object lockObject = new();
    private StatusItem _CurrentlySelectedStatus;

    public ScopedStatusManager(IStatusManager statusManager, ICurrentToolService currentToolService)
    {
        this.statusManager = statusManager;
        this.currentToolService = currentToolService;
        StatusItems = new ReadOnlyObservableCollection<StatusItem>(statusItems);
        statusManager.Changed += StatusManager_Changed;
        ((INotifyCollectionChanged)statusManager.StatusItems).CollectionChanged += StatusManagerStatusItems_CollectionChanged;
        // Hooked before the current tool's statuses are added below, so those items also get their
        // Changed handler attached.
        statusItems.CollectionChanged += StatusItems_CollectionChanged;
        currentToolService.CurrentToolChanged += CurrentToolService_CurrentToolChanged;
        if (currentToolService.CurrentTool != null)
        {
            foreach (var statusItem in currentToolService.CurrentTool.ActiveStatuses)
            {
                AddStatus(statusItem);
            }
            ((INotifyCollectionChanged)currentToolService.CurrentTool.ActiveStatuses).CollectionChanged += CurrentToolStatusItems_CollectionChanged;
        }
    }

    public StatusItem CurrentlySelectedStatus
    {
        get => _CurrentlySelectedStatus;
        set
        {
            // Raises Changed on every assignment, even when the value is the same.
            _CurrentlySelectedStatus = value;
            OnChanged();
        }
    }

    #region IDisposable Support
    private bool disposedValue = false;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (currentToolService.CurrentTool != null)
                {
                    ((INotifyCollectionChanged)currentToolService.CurrentTool.ActiveStatuses).CollectionChanged -= CurrentToolStatusItems_CollectionChanged;
                }
                statusManager.Changed -= StatusManager_Changed;
                ((INotifyCollectionChanged)statusManager.StatusItems).CollectionChanged -= StatusManagerStatusItems_CollectionChanged;
                currentToolService.CurrentToolChanged -= CurrentToolService_CurrentToolChanged;
                // Detaches the per-item handlers attached in StatusItems_CollectionChanged. The
                // list itself is left as is.
                foreach (var statusItem in StatusItems.ToList())
                {
                    statusItem.Changed -= StatusItem_Changed;
                }
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion

    public void AddStatus(StatusItem statusItem)
    {
        lock (lockObject)
        {
            // Duplicates are rejected by Id, not by reference, so a tool listing the same item
            // twice adds it once. The Add raises CollectionChanged while the lock is still held.
            if (!statusItems.Any(si => si.Id == statusItem.Id))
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
        // When no item has that id, null is passed on and Remove finds nothing to remove.
        RemoveStatus(statusItems.Where(si => si.Id == statusId)
                                .FirstOrDefault());
    }

    private void CurrentToolService_CurrentToolChanged(object sender, Common.ValueChangedEventArgs<IToolRepresentation> e)
    {
        // The previous tool's list is unhooked before its statuses are removed one by one, so
        // later changes to that list no longer reach this manager.
        if (e.OldValue != null)
        {
            ((INotifyCollectionChanged)e.OldValue.ActiveStatuses).CollectionChanged -= CurrentToolStatusItems_CollectionChanged;
            {
                foreach (var statusItem in e.OldValue.ActiveStatuses)
                {
                    RemoveStatus(statusItem);
                }
            }
        }
        if (e.NewValue != null)
        {
            ((INotifyCollectionChanged)currentToolService.CurrentTool.ActiveStatuses).CollectionChanged += CurrentToolStatusItems_CollectionChanged;
            {
                foreach (var statusItem in e.NewValue.ActiveStatuses)
                {
                    AddStatus(statusItem);
                }
            }
        }
    }

    private void CurrentToolStatusItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add and Remove are mirrored. Replace, Move and Reset on the tool's list leave the
        // local list unchanged.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (StatusItem statusItem in e.NewItems)
                {
                    AddStatus(statusItem);
                }
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (StatusItem statusItem in e.OldItems)
                {
                    RemoveStatus(statusItem);
                }
                break;
        }
    }

    private void StatusManagerStatusItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // The global list is watched only so that a selected item removed from it stops being the
        // selection.
        if (e.Action == NotifyCollectionChangedAction.Remove)
        {
            foreach (StatusItem statusItem in e.OldItems)
            {
                if (CurrentlySelectedStatus == statusItem)
                {
                    CurrentlySelectedStatus = null;
                }
            }
        }
    }

    public IEnumerable<StatusItem> GetStatusItems()
    {
        lock (lockObject)
        {
            // Returns a copy with global items first, then local ones. An item held in both lists
            // appears twice, and the count method likewise adds both sizes.
            return statusManager.StatusItems.ToList().Concat(StatusItems).ToList();
        }
    }

    public int GetStatusItemsCount()
    {
        lock (lockObject)
        {
            return statusManager.StatusItems.Count + statusItems.Count;
        }
    }

    private void StatusManager_Changed(object sender, EventArgs e)
    {
        OnChanged();
    }

    protected void OnChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Add and Remove fall through to default so Changed is raised after the handlers are updated.
    /// Removing the selected item therefore raises Changed twice: once from the setter and once
    /// here.
    /// </summary>
    private void StatusItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (var item in e.NewItems)
                {
                    ((StatusItem)item).Changed += StatusItem_Changed;
                }
                goto default;
            case NotifyCollectionChangedAction.Remove:
                foreach (StatusItem item in e.OldItems)
                {
                    item.Changed -= StatusItem_Changed;
                    if (CurrentlySelectedStatus == item)
                    {
                        CurrentlySelectedStatus = null;
                    }
                }
                goto default;
            case NotifyCollectionChangedAction.Reset:
            default:
                OnChanged();
                break;
        }
    }

    /// <summary>
    /// Any change inside a local item is reported as a change of the whole manager.
    /// </summary>
    private void StatusItem_Changed(object sender, EventArgs e)
    {
        OnChanged();
    }
}
