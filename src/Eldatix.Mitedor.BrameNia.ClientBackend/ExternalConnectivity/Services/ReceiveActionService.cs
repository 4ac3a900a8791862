/*
 * Uses reflection to build one combined receive action for each matching property, fed by the
 * same-named actions of every entry in externalConnectivity.ReceiveActions. For each property of
 * this type whose name also appears on IReceiveAction, the constructor creates a support check. It
 * picks the GetObservableFromProperty overload by the property type's generic argument count. It
 * then creates the property value with the merged stream and an enabled flag read from settings.
 * When the external services collection raises a change, each property's stream is rebuilt the
 * same way and passed to its SetReceiveAction method.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using Abstractions;
using ClientBackend;
using ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
/// Holds all the receive actions, which is what we can start from the client.
/// </summary>
public class ReceiveActionService : IReceiveAction, ICanSetServiceEnabled
{
    private readonly IExternalConnectivity externalConnectivity;
    /// <summary>
    /// Its string form is the key looked up in ExternalConnectivitySettings.ServiceConfigs.
    /// </summary>
    public Guid Id { get; } = Guid.Parse("d3742381-baad-4f14-9a78-d3cf81f6778a");

    public Guid ServiceType { get; } = Guid.Parse("1b77307e-e2c7-4788-b611-cfe4202aa9bf");

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="externalConnectivity"></param>
    /// <param name="settingsManager"></param>
    public ReceiveActionService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        var receiveActionService = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // When no stored config exists, a new one carrying this service's identifiers is used;
        // here it is read only for its EnabledFunctions.
        var serviceConfig = receiveActionService.ServiceConfigs.TryGetValue(this.Id.ToString(), out var value) ? value :
            new ServiceConfig
            {
                ServiceId = this.Id,
                ServiceType = this.ServiceType,
            };
        // Guarantees a dictionary so the per-name lookup below works; a name with no entry counts
        // as enabled.
        serviceConfig.EnabledFunctions ??= new();
        var enabledFunctionsDictionary = serviceConfig.EnabledFunctions;

        // Matching is by name only, so any public property of this type whose name also appears on
        // IReceiveAction is built here.
        foreach (var receiveActionPropertyInfo in this.GetType().GetProperties().Where(p => typeof(IReceiveAction).GetProperties().Any(se => se.Name == p.Name)))
        {
            // The check runs each time it is called, so it reflects the current ReceiveActions. It
            // is true when at least one external source has a same-named property whose value
            // implements IReceiveActionFunction and reports IsSupported.
            Func<bool> func = () => externalConnectivity.ReceiveActions.Any(re =>
            {
                var externalConnectivityReceiveActionPropertyInfo = re.GetType().GetProperty(receiveActionPropertyInfo.Name);
                if (externalConnectivityReceiveActionPropertyInfo != null)
                {
                    if (externalConnectivityReceiveActionPropertyInfo.GetValue(re) is IReceiveActionFunction func)
                        return func.IsSupported;
                }

                return false;
            });

            // Selects the overload: ReceiveAction<double?> has one type argument and uses
            // GetObservableFromProperty<T>, while ReceiveFunction<Unit, double?> has two and uses
            // the <T, TReturn> version; if no overload matches, the observable argument is null.
            var argsCount = receiveActionPropertyInfo.PropertyType.GenericTypeArguments.Length;
            var getObservableFromPropertyFunc =
                this.GetType()
                    .GetMethod(nameof(ReceiveActionService.GetObservableFromProperty), argsCount, BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(string) })
                    ?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments);

            // Arguments are passed by position, so the property type needs a constructor that
            // takes the support check, the name, the stream and the enabled flag in that order.
            var receiveActionValue = Activator.CreateInstance(receiveActionPropertyInfo.PropertyType,
                func,
                receiveActionPropertyInfo.Name,
                getObservableFromPropertyFunc?.Invoke(this, [receiveActionPropertyInfo.Name]),
                enabledFunctionsDictionary.GetValueOrDefault(receiveActionPropertyInfo.Name, true));
            receiveActionPropertyInfo.SetValue(this, receiveActionValue);
        }

        // If the external services change, refresh the sources of the receive actions
        if (externalConnectivity.ExternalServices is System.Collections.Specialized.INotifyCollectionChanged col)
        {
            // Without change notifications, the streams built above are never rebuilt.
            col.CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// The event arguments are ignored: every property is rebuilt whatever was added or removed,
    /// and a property whose value is null is skipped.
    /// </summary>
    private void ExternalServicesChanged_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var receiveActionPropertyInfo in this.GetType().GetProperties().Where(p => typeof(IReceiveAction).GetProperties().Any(se => se.Name == p.Name)))
        {
            var argsCount = receiveActionPropertyInfo.PropertyType.GenericTypeArguments.Length;
            var getObservableFromPropertyFunc =
                this.GetType()
                    .GetMethod(nameof(ReceiveActionService.GetObservableFromProperty), argsCount, BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(string) })
                    ?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments);

            // The nameof only supplies the method name; the lookup is on the value's runtime type,
            // so a type without SetReceiveAction gets no update.
            var setActionMethod = receiveActionPropertyInfo
                .GetValue(this)?
                .GetType()
                .GetMethod(nameof(ReceiveAction<int>.SetReceiveAction));
            setActionMethod?.Invoke(receiveActionPropertyInfo.GetValue(this),
                [getObservableFromPropertyFunc?.Invoke(this, [receiveActionPropertyInfo.Name])]);
        }
    }

    /// <summary>
    /// Keeps the sources that expose a non-null property of this name, reads each one's
    /// ReceivedActionObservable by reflection and merges them. A value sent from any source
    /// therefore reaches subscribers of the one stream. A stream of another element type makes the
    /// cast throw InvalidCastException.
    /// </summary>
    private IObservable<ReceiveActionData<T>> GetObservableFromProperty<T>(string propertyName)
    {
        return externalConnectivity.ReceiveActions
            .Where(ra =>
            {
                var externalConnectivityReceiveActionPropertyInfo = ra.GetType().GetProperty(propertyName);
                return externalConnectivityReceiveActionPropertyInfo != null && externalConnectivityReceiveActionPropertyInfo.GetValue(ra) != null;
            })
            .Select(ra =>
            {
                var externalConnectivityReceiveAction = ra.GetType().GetProperty(propertyName)?.GetValue(ra);
                var observable = (IObservable<ReceiveActionData<T>>?)externalConnectivityReceiveAction?.GetType()
                    .GetProperty(nameof(ReceiveAction<int>.ReceivedActionObservable))?.GetValue(externalConnectivityReceiveAction);
                return observable;
            })
            .Merge();
    }

    /// <summary>
    /// Same as the one-argument version, for functions whose messages also carry a return type.
    /// </summary>
    private IObservable<ReceiveActionData<T, TReturn>> GetObservableFromProperty<T, TReturn>(string propertyName)
    {
        return externalConnectivity.ReceiveActions
            .Where(re =>
            {
                var externalConnectivityReceiveActionPropertyInfo = re.GetType().GetProperty(propertyName);
                return externalConnectivityReceiveActionPropertyInfo != null && externalConnectivityReceiveActionPropertyInfo.GetValue(re) != null;
            })
            .Select(re =>
            {
                var externalConnectivityReceiveAction = re.GetType().GetProperty(propertyName)?.GetValue(re);
                var observable = (IObservable<ReceiveActionData<T, TReturn>>?)externalConnectivityReceiveAction?.GetType()
                    .GetProperty(nameof(ReceiveAction<int>.ReceivedActionObservable))?.GetValue(externalConnectivityReceiveAction);
                return observable;
            })
            .Merge();
    }

    /// <summary>
    /// These are assigned only by the constructor's reflection loop; replacement streams arrive
    /// through SetReceiveAction rather than as new instances.
    /// </summary>
    public ReceiveAction<string> StartRecording { get; private set; }
    public ReceiveAction<Unit> StopRecording { get; private set; }
    public ReceiveFunction<Unit, bool> ReadyToMachine { get; private set; }
    public ReceiveFunction<Unit, double?> GetBatteryLevel { get; private set; }
    public ReceiveAction<double?> SetLoadLimit { get; private set; }
    public ReceiveAction<double?> SetDeflectionLimit { get; private set; }
    public ReceiveAction<double?> SetVibrationLimit { get; private set; }
    public ReceiveAction<double?> SetTemperatureLimit { get; private set; }
    public ReceiveAction<double?> SetInCutSensitivity { get; private set; }
    public ReceiveAction<Unit> ResetLoadOffset { get; private set; }
    public ReceiveAction<Unit> ClearAlarm { get; private set; }
    public ReceiveAction<Unit> MachineReset { get; private set; }
    public ReceiveAction<Unit> SystemShutdownImminent { get; private set; }
}
