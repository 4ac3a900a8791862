using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

/// <summary>
/// Retrieving of data streams
/// </summary>
public class ReceiveDataStreamService : IReceiveDataStream, ICanSetServiceEnabled
{
    private readonly IExternalConnectivity externalConnectivity;

    private readonly Subject<Unit> dataSourcesUpdated = new();

    private CompositeDisposable? dataSourcesUpdatedSubscriptions;

    /// <summary>
    /// Constructor for <see cref="ReceiveDataStreamService"/>.
    /// </summary>
    /// <param name="externalConnectivity">The external connectivity.</param>
    public ReceiveDataStreamService(IExternalConnectivity externalConnectivity)
    {
        this.externalConnectivity = externalConnectivity;

        if (externalConnectivity.ExternalServices is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }

        UpdateSubscriptions();
    }

    /// <summary>
    /// Gets the data sources.
    /// </summary>
    public IReadOnlyList<ReceiveDataStreamInfo>? DataSources { get; private set; }

    /// <summary>
    /// Gets raised when data sources are updated.
    /// </summary>
    public IObservable<Unit> DataSourcesUpdated => dataSourcesUpdated;

    /// <summary>
    /// Handles the external services changed collection changes.
    /// </summary>
    /// <param name="sender">The source that is sending the events.</param>
    /// <param name="e">The arguments regarding the event.</param>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateSubscriptions();
    }

    /// <summary>
    /// Updates the subscriptions.
    /// </summary>
    private void UpdateSubscriptions()
    {
        dataSourcesUpdatedSubscriptions?.Dispose();
        dataSourcesUpdatedSubscriptions = new CompositeDisposable();
        RefreshDataSources();

        foreach (IReceiveDataStream receiveDataStream in externalConnectivity.ReceiveDataStreams)
        {
            dataSourcesUpdatedSubscriptions.Add(receiveDataStream.DataSourcesUpdated.Subscribe(_ => RefreshDataSources()));
        }
    }

    /// <summary>
    /// Refreshes the data sources.
    /// </summary>
    private void RefreshDataSources()
    {
        List<ReceiveDataStreamInfo> dataSources = [];

        dataSources.AddRange(externalConnectivity.ReceiveDataStreams.Where(r => r.DataSources is not null).SelectMany(selector: selector => selector.DataSources!));

        DataSources = new ReadOnlyCollection<ReceiveDataStreamInfo>(dataSources);

        dataSourcesUpdated.OnNext(Unit.Default);
    }
}
