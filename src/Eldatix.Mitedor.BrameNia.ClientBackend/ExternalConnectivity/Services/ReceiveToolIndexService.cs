/*
 * Exposes one tool-index receive action that combines the same-named receive actions of every
 * tool-index source in the external connectivity layer. The constructor builds each action by
 * reflection. It pairs a live support check with a merged observable and an enabled flag read from
 * settings. When the external service collection changes, the handler merges the observables again
 * and swaps them into the existing action objects.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

public class ReceiveToolIndexService : IReceiveToolIndex, ICanSetServiceEnabled
{
    public Guid Id { get; } = Guid.Parse("ee9daf97-f350-4422-b13d-775bbcff6f69");
    public Guid ServiceType { get; } = Guid.Parse("8237bee7-e748-4e08-8e63-39be28ef1a1e");
 
    // ToolIndex
    public ReceiveAction<int?> CurrentToolIndex { get; private set; }


    private readonly IExternalConnectivity externalConnectivity;

    public ReceiveToolIndexService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        Dictionary<string, ServiceConfig> ServiceConfigs = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;

        // Settings are keyed by the service Id as a string. With no saved entry a fresh config is
        // used, so every function falls back to the defaults below.
        if (!ServiceConfigs.TryGetValue(Id.ToString(), out ServiceConfig? serviceConfig))
        {
            serviceConfig = new ServiceConfig
            {
                ServiceId = Id,
                ServiceType = ServiceType,
            };
        }

        serviceConfig.EnabledFunctions ??= [];

        Dictionary<string, bool> enabledFunctions = serviceConfig.EnabledFunctions;

        // Enumerate over the properties that IReceiveToolIndex declares
        IEnumerable<PropertyInfo> serviceReceiveActionProperties = GetType().GetProperties().Where(p => typeof(IReceiveToolIndex).GetProperties().Any(se => se.Name == p.Name));
        // Only public properties of this class whose names appear among the properties
        // IReceiveToolIndex declares are wired up. Each must be a generic type whose first type
        // argument is the payload; for example, ReceiveAction<int?> gives int?.
        foreach (PropertyInfo receiveActionPropertyInfo in serviceReceiveActionProperties)
        {
            // Evaluated on every call rather than once, so support reflects the sources present at
            // that moment. It is true if any source has a same-named property holding a supported
            // IReceiveActionFunction.
            Func<bool> isSupported = () => externalConnectivity.ToolIndexSources.Any(re =>
            {
                PropertyInfo? p = re.GetType().GetProperty(receiveActionPropertyInfo.Name);

                if (p != null)
                {
                    return p.GetValue(re) is IReceiveActionFunction receiveActionFunction && receiveActionFunction.IsSupported;
                }

                return false;
            });
            MethodInfo? genericMethod = GetType().GetMethod("GetObservableFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments[0]);
            // The receive action is constructed with the support check, the property name, the
            // merged observable and the enabled flag. A function absent from EnabledFunctions is
            // enabled by default.
            object? receiveAction = Activator.CreateInstance(receiveActionPropertyInfo.PropertyType, isSupported, receiveActionPropertyInfo.Name, genericMethod?.Invoke(this, [receiveActionPropertyInfo.Name]), enabledFunctions.GetValueOrDefault(receiveActionPropertyInfo.Name, true));
            receiveActionPropertyInfo.SetValue(this, receiveAction);
        }

        // The cast requires ExternalServices to raise collection-change notifications. Without
        // this subscription, added or removed services would never reach the merged observables.
        if (externalConnectivity.ExternalServices != null)
        {
            ((INotifyCollectionChanged)externalConnectivity.ExternalServices).CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// Rebinds for any kind of change, so the event args are not inspected. The existing action
    /// objects are kept, and only their source observable is replaced.
    /// </summary>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Enumerate over the properties that IReceiveToolIndex declares
        IEnumerable<PropertyInfo> serviceReceiveActionProperties = GetType().GetProperties().Where(p => typeof(IReceiveToolIndex).GetProperties().Any(se => se.Name == p.Name));
        foreach (PropertyInfo receiveActionPropertyInfo in serviceReceiveActionProperties)
        {
            MethodInfo? genericMethod = GetType().GetMethod("GetObservableFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments[0]);

            MethodInfo? setReceiveActionMethod = receiveActionPropertyInfo.GetValue(this)?.GetType().GetMethod("SetReceiveAction");

            // Skips properties that are still null or whose type has no SetReceiveAction method.
            if (setReceiveActionMethod == null)
            {
                continue;
            }

            _ = setReceiveActionMethod.Invoke(receiveActionPropertyInfo.GetValue(this),
            [
                genericMethod?.Invoke(this, [receiveActionPropertyInfo.Name]),
            ]);
        }
    }

    /// <summary>
    /// Merges the ReceivedActionObservable of the named property from all IReceiveToolIndex sources into one IObservable of ReceiveActionData of T
    /// </summary>
    /// <param name="propertyName">The name of the property to attach to</param>
    /// <typeparam name="T">The type of data carried by the property's receive action</typeparam>
    /// <returns>The merged observable of the named property</returns>
    private IObservable<ReceiveActionData<T>> GetObservableFromProperty<T>(string propertyName)
    {
        // Drops sources that lack the property or hold null there, then reads each remaining one's
        // ReceivedActionObservable by reflection. The results are merged, so a value from any
        // source appears on the one stream.
        return externalConnectivity.ToolIndexSources.Where(re => re.GetType().GetProperty(propertyName) is PropertyInfo p && p.GetValue(re) != null)
                                                  .Select(re => re.GetType().GetProperty(propertyName)?.GetValue(re) is object receiveActionFunction ?
                                                          (IObservable<ReceiveActionData<T>>?)receiveActionFunction.GetType().GetProperty("ReceivedActionObservable")?.GetValue(receiveActionFunction) : null).Merge()!;
    }
}
