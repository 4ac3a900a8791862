/*
 * Base type for a status entry. It holds a list of descriptions and a list of notifications, each
 * behind its own lock and changed only through the wrapper methods, plus a few display properties.
 * Every change is funneled into one Changed event: any change to either list, any PropertyChanged
 * from a contained description, and setting IconName or IsBusy. Notifications remove themselves
 * from the list once they raise Dismissed. The Id is a fresh Guid for each instance, and
 * ScopedStatusManager uses it to reject duplicates.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public class StatusItem
{
    /// <summary>
    /// Description items, used for viewable values to the user. 
    /// </summary>
    public IEnumerable<StatusDescription> Descriptions
    {
        get
        {
            // As an iterator, this takes the lock on the first MoveNext and holds it across every
            // yield until the enumeration ends or the enumerator is disposed. Other threads
            // calling the wrappers wait meanwhile. Modifying the list on the same thread during
            // enumeration throws, which is why callers copy with ToList first.
            lock (descriptionsLockObject) { foreach (var value in descriptions) { yield return value; } }
        }
    }
    /// <summary>
    /// Each wrapper raises CollectionChanged while the lock is held, so
    /// Descriptions_CollectionChanged and every Changed subscriber run inside it.
    /// </summary>
    public void DescriptionsAdd(StatusDescription description) { lock (descriptionsLockObject) { descriptions.Add(description); } }
    public void DescriptionsInsert(int index, StatusDescription description) { lock (descriptionsLockObject) { descriptions.Insert(index, description); } }
    /// <summary>
    /// Assigning by index replaces the item, which the collection reports as a Replace action.
    /// </summary>
    public void DescriptionsChange(int index, StatusDescription description) { lock (descriptionsLockObject) { descriptions[index] = description; } }
    public void DescriptionsMove(int oldIndex, int newIndex) { lock (descriptionsLockObject) { descriptions.Move(oldIndex, newIndex); } }
    public int DescriptionsIndexOf(StatusDescription description) { lock (descriptionsLockObject) { return descriptions.IndexOf(description); } }
    public void DescriptionsRemove(StatusDescription description) { lock (descriptionsLockObject) { descriptions.Remove(description); } }
    public void DescriptionsClear() { lock (descriptionsLockObject) { descriptions.Clear(); } }
    /// <summary>
    /// Subscribers attach directly to the inner collection, without taking the lock.
    /// </summary>
    public event NotifyCollectionChangedEventHandler DescriptionsCollectionChanged { add { descriptions.CollectionChanged += value; } remove { descriptions.CollectionChanged -= value; } }

    /// <summary>
    /// Notification items, used to notify the user about something, to be able to dismiss and to link to perform a action
    /// </summary>
    public IEnumerable<StatusNotification> Notifications
    {
        get
        {
            lock (notificationsLockObject)
            {
                foreach (var value in notifications)
                {
                    yield return value;
                }
            }
        }
    }
    public void NotificationsAdd(StatusNotification notification) { lock (notificationsLockObject) { notifications.Add(notification); } }
    public void NotificationsInsert(int index, StatusNotification notification) { lock (notificationsLockObject) { notifications.Insert(index, notification); } }
    public void NotificationsChange(int index, StatusNotification notification) { lock (notificationsLockObject) { notifications[index] = notification; } }
    public void NotificationsMove(int oldIndex, int newIndex) { lock (notificationsLockObject) { notifications.Move(oldIndex, newIndex); } }
    public int NotificationsIndexOf(StatusNotification notification) { lock (notificationsLockObject) { return notifications.IndexOf(notification); } }
    public void NotificationsRemove(StatusNotification notification) { lock (notificationsLockObject) { notifications.Remove(notification); } }
    public void NotificationsClear() { lock (notificationsLockObject) { notifications.Clear(); } }
    public event NotifyCollectionChangedEventHandler NotificationsCollectionChanged { add { notifications.CollectionChanged += value; } remove { notifications.CollectionChanged -= value; } }

    /// <summary>
    /// Both lists are created once and never replaced, so the forwarding events stay valid for the
    /// object's lifetime.
    /// </summary>
    private readonly ObservableCollection<StatusDescription> descriptions = [];
    private readonly ObservableCollection<StatusNotification> notifications = [];
    private readonly object descriptionsLockObject = new();
    private readonly object notificationsLockObject = new();

    /// <summary>
    /// Setting IconName here already raises Changed, before anyone can have subscribed.
    /// </summary>
    public StatusItem(string IconName)
    {
        this.IconName = IconName;
        descriptions.CollectionChanged += Descriptions_CollectionChanged;
        notifications.CollectionChanged += Notifications_CollectionChanged;
    }
    /// <summary>
    /// Status item id
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// short description or title
    /// </summary>
    public string Title { get; set; }
    private string iconName;

    /// <summary>
    /// Icon as a text
    /// </summary>
    public string IconName
    {
        get => iconName;
        set
        {
            iconName = value;
            OnChanged();
        }
    }

    /// <summary>
    /// attention level of the status.
    /// </summary>
    public WarningStatus Attention { get; set; }

    /// <summary>
    /// flag that shows if a status item is busy (e.g. scanning)
    /// </summary>
    private bool _IsBusy = false;
    /// <summary>
    /// Unlike Title and Attention, IsBusy and IconName raise Changed on every set, even when the
    /// value is the same.
    /// </summary>
    public bool IsBusy
    {
        get => _IsBusy;
        set
        {
            _IsBusy = value;
            OnChanged();
        }
    }

    /// <summary>
    /// flag that shows if a status item got a new notification
    /// </summary>
    public bool IsNotified
    {
        // Reads the count without taking the notifications lock. It is true while any notification
        // remains and becomes false once all have been dismissed.
        get => notifications.Count > 0;
    }

    public event EventHandler Changed;

    /// <summary>
    /// Protected so subclasses can report changes that the collections and setters do not cover.
    /// </summary>
    protected void OnChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    #region Descriptions
    /// <summary>
    /// Collection changed
    /// </summary>
    private void Descriptions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Add hooks PropertyChanged on new descriptions and Remove unhooks it. Changed is raised
        // for every action.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (var item in e.NewItems)
                    ((StatusDescription)item).PropertyChanged += Description_PropertyChanged;
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var item in e.OldItems)
                    ((StatusDescription)item).PropertyChanged -= Description_PropertyChanged;
                break;
        }
        OnChanged();
    }

    /// <summary>
    /// Collect all property changed events from descriptions 
    /// </summary>
    private void Description_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnChanged();
    }
    #endregion Descriptions

    #region Notifications

    /// <summary>
    /// Collection changed
    /// </summary>
    private void Notifications_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Replace moves the Dismissed handler from the old notification to the new one, so a
        // notification set by NotificationsChange is still removed when dismissed.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (var item in e.NewItems)
                    ((StatusNotification)item).Dismissed += NewItem_Dismissed;
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var item in e.OldItems)
                    ((StatusNotification)item).Dismissed -= NewItem_Dismissed;
                break;
            case NotifyCollectionChangedAction.Replace:
                foreach (var item in e.OldItems)
                    ((StatusNotification)item).Dismissed -= NewItem_Dismissed;
                foreach (var item in e.NewItems)
                    ((StatusNotification)item).Dismissed += NewItem_Dismissed;
                break;
        }
        OnChanged();
    }
    private void NewItem_Dismissed(object sender, EventArgs e)
    {
        // Removing raises a Remove action, which unhooks this handler and raises Changed.
        notifications.Remove((StatusNotification)sender);
    }
    #endregion Notifications
}
