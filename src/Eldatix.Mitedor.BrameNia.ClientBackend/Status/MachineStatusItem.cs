/*
 * Shows the machine as one status entry: a fixed description for the connection state at the top,
 * then up to four machine log entries ordered newest first, plus a license notification.
 * Connection changes arrive through the machine service's status stream. They decide whether the
 * item is registered with the status manager, and they set its busy flag and icon. Log entries
 * come from the first IMachineManagerCpc1 external service, when its Logger is an
 * IMachineEventLogger. Whenever the external service list changes, the old logger subscriptions
 * are dropped, the log descriptions are cleared and the logger is looked up again.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public class MachineStatusItem : StatusItem, IDisposable
{
    private readonly IMachineService machineService;
    private readonly IStatusManager statusManager;
    private readonly IExternalConnectivity externalConnectivityService;
    private readonly Timer _activeTimer;
    private readonly Lock _lockObject = new();

    /// <summary>
    /// Added first in the constructor, so it keeps index 0 and the log descriptions occupy the
    /// indices after it.
    /// </summary>
    private readonly StatusDescription _connectionStatusDescription = new(KeyPhrase.Machine_Status_Notification, string.Empty, "link");
    CompositeDisposable _cleanup = [];
    private CompositeDisposable subscriptionDisposable = null;
    private readonly int _maxNumberOfEvents = 4;

    /// <summary>
    /// A single shared instance, so the Contains check in HandleLicenseStatusNotification can find
    /// it again once it has been added.
    /// </summary>
    private readonly StatusNotification _licenseStatusNotification = new(
              "key_off",
              KeyPhrase.Machine_Notification_InvalidLicense_Title,
              new StatusMessage(KeyPhrase.Machine_Notification_InvalidLicense_Text),
              string.Empty,
              string.Empty,
              true);

    public MachineStatusItem(IMachineService machineService, IStatusManager statusManager, IExternalConnectivity externalConnectivityService, CultureInfo cultureInfo)
          : base("machine")
    {
        this.machineService = machineService ?? throw new ArgumentNullException(nameof(machineService));
        this.statusManager = statusManager ?? throw new ArgumentNullException(nameof(statusManager));
        this.externalConnectivityService = externalConnectivityService ?? throw new ArgumentNullException(nameof(externalConnectivityService));
        DescriptionsAdd(_connectionStatusDescription);
        _activeTimer = new Timer(ActiveTimerCallback);
        // Set before UpdateService runs, because the log entries loaded there are formatted with
        // this culture.
        CultureInfo = cultureInfo;

        // Subscribes before reading the current status, then applies that status directly so the
        // item starts in the right state.
        _cleanup.Add(this.machineService.StatusSource.Subscribe(NewStatus));
        NewStatus(this.machineService.Status);

        ((INotifyCollectionChanged)externalConnectivityService.ExternalServices).CollectionChanged += ExternalService_OnCollectionChanged;
        UpdateService();
    }
    private CultureInfo CultureInfo { get; }

    private void UpdateService()
    {
        // Drops the previous logger's subscriptions and clears its entries, so a replaced or
        // removed logger leaves no old descriptions behind.
        subscriptionDisposable?.Dispose();

        LogCleared(default);

        var service = externalConnectivityService.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();
        if (service?.Logger is IMachineEventLogger logger)
        {
            machineEventLogger = logger;
            subscriptionDisposable = [];
            // Existing entries go through NewLogEntry before the live subscriptions exist, so they
            // get the same cap and sorting as later ones.
            machineEventLogger.GetLogEntries(0, _maxNumberOfEvents).ToList().ForEach(NewLogEntry);
            subscriptionDisposable.Add(machineEventLogger.UpdatedLogEntry.Subscribe(UpdatedLogEntry));
            subscriptionDisposable.Add(machineEventLogger.NewLogEntry.Subscribe(NewLogEntry));
            subscriptionDisposable.Add(machineEventLogger.LogCleared.Subscribe(LogCleared));
        }
        else
        {
            machineEventLogger = null;
        }
    }
    private void ExternalService_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateService();
        OnChanged();
    }

    private void NewStatus(MachineStatus newStatus)
    {
        // Relies on enum order: any status declared at or after Disconnected registers the item,
        // and any status before it removes the item.
        SetVisibility(newStatus >= MachineStatus.Disconnected);
        IsBusy = newStatus == MachineStatus.Reconnecting || newStatus == MachineStatus.Connecting;

        _connectionStatusDescription.Message = new StatusMessage(newStatus.ToString());
        _connectionStatusDescription.IconName = newStatus switch
        {
            MachineStatus.Connected => "link",
            MachineStatus.InvalidLicense => "key_off",
            _ => "link_off",
        };
        HandleLicenseStatusNotification(newStatus);
    }

    private void NewLogEntry(LogEntry logEntry)
    {
        IsBusy = true;
        // Counting, replacing and sorting happen under one lock, so two entries arriving at once
        // cannot both see a free slot.
        using (_lockObject.EnterScope())
        {
            // Index 0 is the connection description. With four log entries at indices 1 to 4
            // sorted newest first, index 4 holds the oldest. A fifth entry overwrites it, and the
            // sort then moves the new entry to its place by Start.
            if (Descriptions.OfType<MachineLogEntryStatusDescription>().Count() >= _maxNumberOfEvents)
            {
                DescriptionsChange(_maxNumberOfEvents, new MachineLogEntryStatusDescription(logEntry, CultureInfo));

            }
            else
            {
                DescriptionsAdd(new MachineLogEntryStatusDescription(logEntry, CultureInfo));
            }
            SortDescriptions();
        }

        // Each entry pushes the timer back, so IsBusy stays true until 750 ms pass with no new
        // entry.
        RestartActiveTimer();
    }

    private void UpdatedLogEntry(LogEntry logEntry)
    {
        // Only the description whose entry compares equal with == is updated, and an unknown entry
        // is ignored. Changed is raised either way.
        Descriptions.OfType<MachineLogEntryStatusDescription>().FirstOrDefault(sd => sd.MachineLogEntry == logEntry)?.Update();
        OnChanged();
    }

    private void LogCleared(Unit unit)
    {
        // ToList takes a copy first, because removing from the collection while its enumerator is
        // still open would fail. The connection description is kept.
        foreach (var statusItem in Descriptions.OfType<MachineLogEntryStatusDescription>().ToList())
        {
            DescriptionsRemove(statusItem);
        }
    }

    private void SetVisibility(bool isVisible)
    {
        if (isVisible)
        {
            statusManager.AddStatus(this);
        }
        else
        {
            statusManager.RemoveStatus(this);
        }
    }

    private void SortDescriptions()
    {
        var sorted = Descriptions.OfType<MachineLogEntryStatusDescription>()
                                 .OrderByDescending(x => x.MachineLogEntry.Start)
                                 .ToList();

        for (var i = 0; i < sorted.Count; i++)
        {
            // Targets start at 1 so the connection description at index 0 stays first. After the
            // loop the log entries run from newest to oldest Start.
            DescriptionsMove(DescriptionsIndexOf(sorted[i]), i + 1);
        }
    }


    private void ActiveTimerCallback(object state)
    {
        IsBusy = false;
    }
    private void RestartActiveTimer()
    {
        // The timer was created without a due time. Here it becomes due in 750 ms with period -1,
        // which disables repeats, so the callback runs once per arming, on a thread-pool thread.
        _activeTimer.Change(750, -1);
    }

    /// <summary>
    /// Dismissing is left to the notification itself. The base class removes a notification from
    /// its list when it raises Dismissed.
    /// </summary>
    private void HandleLicenseStatusNotification(MachineStatus newStatus)
    {
        if (newStatus == MachineStatus.InvalidLicense && !Notifications.Contains(_licenseStatusNotification))
        {
            NotificationsAdd(_licenseStatusNotification);
        }
        else
        {
            _licenseStatusNotification.Dismiss();
        }
    }
    #region IDisposable Support

    private bool disposedValue = false;
    private IMachineEventLogger machineEventLogger;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                ((INotifyCollectionChanged)externalConnectivityService.ExternalServices).CollectionChanged -= ExternalService_OnCollectionChanged;
                subscriptionDisposable?.Dispose();

                _cleanup?.Dispose();
                _cleanup = null;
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
}
