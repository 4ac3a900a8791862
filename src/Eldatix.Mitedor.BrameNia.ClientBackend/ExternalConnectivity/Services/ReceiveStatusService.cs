/*
 * Gathers status signals from every status source held by an external connectivity object into one
 * receive action per property shared with IReceiveStatus. The constructor uses reflection to find
 * each such property. For each one it builds a ReceiveAction with four parts: a support check that
 * asks the sources, the property name, a stream merged from the sources' same-named streams, and
 * an enabled flag read from stored service settings. When the external service collection reports
 * a change, every action gets a freshly merged stream. Matching is purely by property name, so
 * names must agree across this class, IReceiveStatus and the sources.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

/// <summary>
/// Retrieving of statuses
/// </summary>
public class ReceiveStatusService : IReceiveStatus, ICanSetServiceEnabled
{
    /// <summary>
    /// Get Id of this service
    /// </summary>
    public Guid Id { get; } = Guid.Parse(input: "b68b53c1-a0a4-427f-ab5a-c5f7637f3d76");

    /// <summary>
    /// Get service type Id of this service
    /// </summary>
    public Guid ServiceType { get; } = Guid.Parse(input: "320ed373-4cc7-4d89-a1aa-79fd3f018a3f");

    /// <summary>
    /// Read later by GetObservableFromProperty whenever a stream is built, including after
    /// collection changes.
    /// </summary>
    private readonly IExternalConnectivity externalConnectivity;

    /// <summary>
    /// Constructor for <see cref="ReceiveStatusService"/>
    /// </summary>
    /// <param name="externalConnectivity">The external connectivity.</param>
    /// <param name="settingsManager">The settings manager.</param>
    public ReceiveStatusService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        // Must be set before the loop below, because GetObservableFromProperty, invoked inside it,
        // reads this field.
        this.externalConnectivity = externalConnectivity;

        Dictionary<string, ServiceConfig> serviceConfigs = settingsManager.GetSettings<ExternalConnectivitySettings>()
            .ServiceConfigs;
        // Settings are keyed by the Id's string form. When there is no entry, a new config is used
        // for this construction only and is not added to the dictionary.
        ServiceConfig config = serviceConfigs.TryGetValue(Id.ToString(), out var value)
            ? value
            : new ServiceConfig { ServiceId = Id, ServiceType = ServiceType };
        // Guarantees the per-name lookup below never runs against a null dictionary.
        config.EnabledFunctions ??= [];
        Dictionary<string, bool> configEnabledReceiveActions = config.EnabledFunctions;

        //Create receive actions.
        foreach (PropertyInfo receiveActionPropertyInfo in GetType().GetProperties().Where(p => typeof(IReceiveStatus).GetProperties().Any(se => se.Name == p.Name)))
        {
            // Evaluated on each call rather than once, so it reflects the current sources. It is
            // true if at least one source has a same-named property that holds a supported
            // IReceiveActionFunction.
            Func<bool> isSupportedFunction = () => externalConnectivity.ReceiveStatuses.Any(re =>
            {
                PropertyInfo? serviceProperty = re.GetType().GetProperty(receiveActionPropertyInfo.Name);
                return serviceProperty is not null && serviceProperty.GetValue(re) is IReceiveActionFunction receiveAction
                                                   && receiveAction.IsSupported;
            });

            // Closes GetObservableFromProperty over the property's first generic argument. For
            // ReceiveAction<bool?>, T becomes bool?.
            var methodInfo = GetType().GetMethod(nameof(GetObservableFromProperty), BindingFlags.Instance | BindingFlags.NonPublic)
                ?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments[0]);
            object? getReceiveActionObservableProperty = methodInfo?.Invoke(this, [receiveActionPropertyInfo.Name]);
            // Constructor arguments in order: support check, name, merged stream, enabled flag. A
            // name with no settings entry is enabled by default.
            object? receiveActionProperty = Activator.CreateInstance(receiveActionPropertyInfo.PropertyType, isSupportedFunction, receiveActionPropertyInfo.Name, getReceiveActionObservableProperty, configEnabledReceiveActions.GetValueOrDefault(receiveActionPropertyInfo.Name, true));
            receiveActionPropertyInfo.SetValue(this, receiveActionProperty);
        }

        // Without change notifications, each stream stays as it was built during construction.
        if (externalConnectivity.ExternalServices is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// The event arguments are ignored. Any kind of change, even a removal, rebuilds the stream of
    /// every action.
    /// </summary>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        //Create receive actions.
        foreach (PropertyInfo receiveActionPropertyInfo in GetType().GetProperties().Where(p => typeof(IReceiveStatus).GetProperties().Any(se => se.Name == p.Name)))
        {
            var methodInfo = GetType().GetMethod(nameof(GetObservableFromProperty), BindingFlags.Instance | BindingFlags.NonPublic)
                ?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments[0]);
            // Resolved on the runtime type of the existing action. If the property is still null,
            // both lookups give null and nothing is invoked.
            MethodInfo? setReceiveAction = receiveActionPropertyInfo.GetValue(this)?.GetType().GetMethod(nameof(ReceiveAction<object>.SetReceiveAction));

            setReceiveAction?.Invoke(receiveActionPropertyInfo.GetValue(this),
                [methodInfo?.Invoke(this, [receiveActionPropertyInfo.Name])]);
        }
    }

    /// <summary>
    /// Get Observable from property name
    /// </summary>
    /// <param name="propertyName">The name of the property</param>
    /// <typeparam name="T">The type property to get observable from.</typeparam>
    /// <returns>Returns the observable</returns>
    private IObservable<ReceiveActionData<T>> GetObservableFromProperty<T>(string propertyName)
    {
        // Sources that lack a property with this name, or hold null in it, are skipped. Each
        // remaining source's ReceivedActionObservable is merged into one stream.
        return externalConnectivity.ReceiveStatuses.Where(re =>
        {
            PropertyInfo? property = re.GetType().GetProperty(propertyName);
            if (property is null)
            {
                return false;
            }

            return property.GetValue(re) is not null;
        }).Select(selector: re =>
        {
            object? actionProperty = re.GetType().GetProperty(propertyName)!.GetValue(re)!;
            // The cast requires the source's stream to carry ReceiveActionData<T> with the same T.
            // A different element type throws InvalidCastException.
            return (IObservable<ReceiveActionData<T>>?)actionProperty!.GetType().GetProperty("ReceivedActionObservable")!.GetValue(actionProperty);
        }).Merge();
    }

    /// <summary>
    /// Get spindle running
    /// </summary>
    public ReceiveAction<bool?>? SpindleRunning { get; private set; }

    /// <summary>
    /// Get feed axis running
    /// </summary>
    public ReceiveAction<bool?>? FeedAxisRunning { get; private set; }

    /// <summary>
    /// Get rapid feed active
    /// </summary>
    public ReceiveAction<bool?>? RapidFeedActive { get; private set; }

    /// <summary>
    /// Get program running
    /// </summary>
    public ReceiveAction<bool?>? ProgramRunning { get; private set; }

    /// <summary>
    /// Gets cut validity.
    /// </summary>
    public ReceiveAction<bool?>? CutValid { get; private set; }

    /// <summary>
    /// Gets tool change active.
    /// </summary>
    public ReceiveAction<bool?>? ToolChangeActive { get; private set; }

    /// <summary>
    /// Gets reduced monitoring.
    /// </summary>
    public ReceiveAction<bool?>? ReducedMonitoring { get; private set; }

    /// <summary>
    /// Gets process active.
    /// </summary>
    public ReceiveAction<bool?>? ProcessActive { get; private set; }
}
