/*
 * Derives one machine connection status from the connectivity's external services and publishes it
 * through a data source that starts as Unavailable. The constructor calls SetUpSubscriptions, and
 * calls it again whenever the service collection raises change notifications. SetUpSubscriptions
 * checks cpc1, cpc2, the PMS managers and the API adapter clients in that order. Each case that
 * matches replaces the data source's Source, so a later match overrides an earlier one. Where two
 * services are tracked, their status events are merged by CombineDualConnectionStatues.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Abstractions;
using Mitedor.Common;
using Mitedor.Common.Localization;
using Mitedor.Common.Processing;
using ClientBackend;
using Cpc2;
using Pelvavel.Api;
using Pelvavel.Pms;
using Microsoft.Extensions.DependencyInjection;
using MachineIntegration;
using Status;

/// <summary>
/// Service which handles the status of the external connectivity overall.
/// </summary>
public class MachineService : IMachineService
{
    private readonly IExternalConnectivity externalConnectivity;

    private CompositeDisposable? subscriptions;

    /// <summary>
    /// Starts as Unavailable and keeps that value until an assigned Source emits. The event-based
    /// sources below emit nothing until their service raises a status change.
    /// </summary>
    private readonly DataSource<MachineStatus> statusSource = new(MachineStatus.Unavailable);

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="externalConnectivity"></param>
    /// <param name="monitorSettingsService">Not used - Just so it starts up when the ExternalConnectivity is started</param>
    /// <param name="serviceProvider"></param>
    public MachineService(IExternalConnectivity externalConnectivity,
        IMonitorSettingsService monitorSettingsService, IServiceProvider serviceProvider)
    {
        this.externalConnectivity = externalConnectivity;

        StatusItem = new MachineStatusItem(this, serviceProvider.GetRequiredService<IStatusManager>(),
            serviceProvider.GetRequiredService<IExternalConnectivity>(), IAppCulture.PcCulture);

        // Notify this whenever the ExternalServices changes
        if (externalConnectivity.ExternalServices is INotifyCollectionChanged col)
        {
            // Each change rebuilds the whole selection from the current collection. A collection
            // that does not implement INotifyCollectionChanged is only examined once, by the call
            // below.
            col.CollectionChanged += (s, e) => { this.SetUpSubscriptions(); };
        }

        this.SetUpSubscriptions();
    }

    /// <summary>
    /// This sets up the <see cref="statusSource"/>
    /// </summary>
    private void SetUpSubscriptions()
    {
        subscriptions?.Dispose();
        subscriptions = new CompositeDisposable();

        // If cpc1 is enabled
        if (this.externalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault(cpc1 => cpc1.IsEnabled) is { } cpc1)
        {
            // Merging in Observable.Return makes the stream emit once on subscription. Each later
            // StatusSource emission is discarded in favour of rereading cpc1.Status, so the
            // published value is always the property's current value.
            statusSource.Source = cpc1.StatusSource.Merge(Observable.Return(cpc1.Status)).Select(_ => cpc1.Status).ObserveOn(MainContext.RxScheduler);
        }

        // If cpc2 is enabled
        if (this.externalConnectivity.ExternalServices.FirstOrDefault(es => es.ServiceType == Guid.Parse("44deff3e-ce24-44d3-84b7-b0427c3e984c")) is MachineManagerCpc2 cpc2)
        {
            // Unlike cpc1, no initial value is emitted, so the status only updates on the next
            // ConnectionStatusChanged event. Any value outside the three listed states maps to
            // Unavailable.
            statusSource.Source = Observable.FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                    h => cpc2.ConnectionStatusChanged += h,
                    h => cpc2.ConnectionStatusChanged -= h)
                .Select(e => e.EventArgs.NewValue)
                .Select(es => es switch
                {
                    ExternalServiceStatus.Connected => MachineStatus.Connected,
                    ExternalServiceStatus.Connecting => MachineStatus.Connecting,
                    ExternalServiceStatus.Disconnected => MachineStatus.Disconnected,
                    _ => MachineStatus.Unavailable
                }).ObserveOn(MainContext.RxScheduler);
        }

        // If pms is enabled
        var pms = this.externalConnectivity.ExternalServices.Where(service => service is MazakMachineManagerPms).ToArray();
        // The list pattern requires at least one PMS manager and binds the first one, whether or
        // not it is enabled.
        if (pms is [MazakMachineManagerPms firstMazakMachineManagerPms, ..])
        {
            // Exactly one enabled manager is followed directly. Otherwise, with two or more
            // present, the first two in collection order are combined regardless of which ones are
            // enabled. A single disabled manager leaves Source unchanged.
            if (pms.Count(s => ((MazakMachineManagerPms)s).IsEnabled) == 1 && pms.First(s => ((MazakMachineManagerPms)s).IsEnabled) is MazakMachineManagerPms enabledMazakMachineManagerPms)
            {
                statusSource.Source = Observable.FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => enabledMazakMachineManagerPms.ConnectionStatusChanged += h,
                        h => enabledMazakMachineManagerPms.ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue)
                    .Select(es => es switch
                    {
                        ExternalServiceStatus.Connected => MachineStatus.Connected,
                        ExternalServiceStatus.Connecting => MachineStatus.Connecting,
                        ExternalServiceStatus.Disconnected => MachineStatus.Disconnected,
                        _ => MachineStatus.Unavailable
                    }).ObserveOn(MainContext.RxScheduler);
            }
            else if (pms.Length > 1)
            {
                var firstObservable = Observable
                    .FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => firstMazakMachineManagerPms.ConnectionStatusChanged += h,
                        h => firstMazakMachineManagerPms.ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue);

                // pms[1] is read inside the handlers from the array captured at setup, so later
                // collection changes do not alter which manager is detached.
                var secondObservable = Observable
                    .FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => ((MazakMachineManagerPms)pms[1]).ConnectionStatusChanged += h,
                        h => ((MazakMachineManagerPms)pms[1]).ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue);

                // CombineLatest emits only after both managers have raised an event. After that it
                // emits on every event from either manager, pairing it with the other manager's
                // latest value.
                statusSource.Source = firstObservable.CombineLatest(
                        secondObservable,
                        CombineDualConnectionStatues)
                    .ObserveOn(MainContext.RxScheduler);

            }
        }

        // If api is enabled
        var api = this.externalConnectivity.ExternalServices.Where(service => service is MazakApiAdapterClient).ToArray();
        // Checked last, so API clients that match override any source chosen above. The selection
        // rules mirror the PMS case.
        if (api is [MazakApiAdapterClient firstMazakApiAdapterClient, ..])
        {
            if (api.Count(s => ((MazakApiAdapterClient)s).IsEnabled) == 1 && api.First(s => ((MazakApiAdapterClient)s).IsEnabled) is MazakApiAdapterClient enabledMazakApiAdapterClient)
            {
                statusSource.Source = Observable.FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => enabledMazakApiAdapterClient.ConnectionStatusChanged += h,
                        h => enabledMazakApiAdapterClient.ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue)
                    .Select(es => es switch
                    {
                        ExternalServiceStatus.Connected => MachineStatus.Connected,
                        ExternalServiceStatus.Connecting => MachineStatus.Connecting,
                        ExternalServiceStatus.Disconnected => MachineStatus.Disconnected,
                        _ => MachineStatus.Unavailable
                    }).ObserveOn(MainContext.RxScheduler);
            }
            else if (api.Length > 1)
            {
                var firstObservable = Observable
                    .FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => firstMazakApiAdapterClient.ConnectionStatusChanged += h,
                        h => firstMazakApiAdapterClient.ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue);

                // Casting into a local keeps the attach and detach handlers on the same instance.
                var secondMazakApiAdapterClient = (MazakApiAdapterClient)api[1];

                var secondObservable = Observable
                    .FromEventPattern<ValueChangedEventArgs<ExternalServiceStatus>>(
                        h => secondMazakApiAdapterClient.ConnectionStatusChanged += h,
                        h => secondMazakApiAdapterClient.ConnectionStatusChanged -= h)
                    .Select(e => e.EventArgs.NewValue);

                statusSource.Source = firstObservable.CombineLatest(
                        secondObservable,
                        CombineDualConnectionStatues)
                    .ObserveOn(MainContext.RxScheduler);
            }
        }
    }

    /// <summary>
    /// Both Connected gives Connected, and one Connected plus one Connecting gives Connecting. Any
    /// other pair gives Disconnected if either side is Disconnected, otherwise Unavailable. For
    /// example, Connecting with Connecting gives Unavailable, while Connected with Disconnected
    /// gives Disconnected.
    /// </summary>
    private static MachineStatus CombineDualConnectionStatues(ExternalServiceStatus firstStatus, ExternalServiceStatus secondStatus)
    {
        ExternalServiceStatus[] statues = [firstStatus, secondStatus];

        if (statues.All(s => s == ExternalServiceStatus.Connected))
            return MachineStatus.Connected;

        if (statues.Count(s => s == ExternalServiceStatus.Connected) == 1 && statues.Count(s => s == ExternalServiceStatus.Connecting) is 1)
            return MachineStatus.Connecting;

        return firstStatus == ExternalServiceStatus.Disconnected || secondStatus == ExternalServiceStatus.Disconnected
            ? MachineStatus.Disconnected
            : MachineStatus.Unavailable;
    }

    /// <inheritdoc />
    public ISingleDataSource<MachineStatus> StatusSource => this.statusSource;

    /// <inheritdoc />
    public MachineStatusItem StatusItem { get; }
}
