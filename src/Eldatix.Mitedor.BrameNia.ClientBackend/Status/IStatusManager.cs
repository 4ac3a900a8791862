/*
 * Defines a status manager holding StatusItems in a read-only observable collection, and a
 * disposable scoped variant that also tracks a selected status and counts its items. Both raise
 * Changed and remove items either by instance or by Guid.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public interface IStatusManager
{
    System.Collections.ObjectModel.ReadOnlyObservableCollection<StatusItem> StatusItems { get; }

    event EventHandler? Changed;

    void AddStatus(StatusItem statusItem);

    void RemoveStatus(StatusItem statusItem);

    void RemoveStatus(Guid statusId);
}

public interface IScopedStatusManager : IDisposable
{
    event EventHandler? Changed;

    StatusItem? CurrentlySelectedStatus { get; set; }

    System.Collections.Generic.IEnumerable<StatusItem> GetStatusItems();

    void AddStatus(StatusItem statusItem);

    void RemoveStatus(StatusItem statusItem);

    void RemoveStatus(Guid statusId);

    int GetStatusItemsCount();
}
