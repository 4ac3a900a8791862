using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.MachineInformation;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

/// <summary>
/// Service for retrieving machine information.
/// </summary>
public class ReceiveMachineInformationService : IReceiveMachineInformation
{
    private readonly IExternalConnectivity externalConnectivity;

    /// <summary>
    /// Constructor for <see cref="ReceiveMachineInformationService"/>.
    /// </summary>
    /// <param name="externalConnectivity">The external connectivity.</param>
    /// <param name="settingsManager">The settings manager.</param>
    public ReceiveMachineInformationService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        Dictionary<string, ServiceConfig> serviceConfigs = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;
        ServiceConfig config = serviceConfigs.TryGetValue(Id.ToString(), out var value) ? value : new ServiceConfig
        {
            ServiceId = Id,
            ServiceType = ServiceType,
        };
        config.EnabledFunctions ??= [];
        Dictionary<string, bool> configEnabledReceiveActions = config.EnabledFunctions!;

        //Create receive actions.
        foreach (PropertyInfo receiveActionPropertyInfo in GetType().GetProperties().Where(p => typeof(IReceiveMachineInformation).GetProperties().Any(se => se.Name == p.Name)))
        {
            Func<bool> isSupportedFunction = () => externalConnectivity.ReceiveMachineInformations.Any(re =>
            {
                PropertyInfo? serviceProperty = re.GetType().GetProperty(receiveActionPropertyInfo.Name);
                return serviceProperty is not null && serviceProperty.GetValue(re) is IReceiveActionFunction receiveAction
                                                   && receiveAction.IsSupported;
            });

            int generics = receiveActionPropertyInfo.PropertyType.GenericTypeArguments.Length;
            var methodInfo = GetType().GetMethod(nameof(GetObservableFromProperty), generics, BindingFlags.Instance | BindingFlags.NonPublic, [typeof(string)])?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments);
            object? getReceiveActionObservableProperty = methodInfo?.Invoke(this, [receiveActionPropertyInfo.Name]);
            object? receiveActionProperty = Activator.CreateInstance(receiveActionPropertyInfo.PropertyType, isSupportedFunction, receiveActionPropertyInfo.Name, getReceiveActionObservableProperty, configEnabledReceiveActions.GetValueOrDefault(receiveActionPropertyInfo.Name, true));
            receiveActionPropertyInfo.SetValue(this, receiveActionProperty);
        }

        if (externalConnectivity.ExternalServices is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// Gets the id.
    /// </summary>
    public Guid Id { get; } = Guid.Parse(input: "f1fcca37-8472-4b45-a8ea-df36cc388c97");

    /// <summary>
    /// Gets the service type.
    /// </summary>
    public Guid ServiceType { get; } = Guid.Parse(input: "d4ed843f-03ae-429c-9876-2531590ac729");

    /// <summary>
    /// Handles the collection changes.
    /// </summary>
    /// <param name="sender">The source that is sending the event.</param>
    /// <param name="e">The arguments regarding the event.</param>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        //Create receive actions.
        foreach (PropertyInfo receiveActionPropertyInfo in GetType().GetProperties().Where(p => typeof(IReceiveMachineInformation).GetProperties().Any(se => se.Name == p.Name)))
        {
            int generics = receiveActionPropertyInfo.PropertyType.GenericTypeArguments.Length;
            var methodInfo = GetType().GetMethod(nameof(GetObservableFromProperty), generics, BindingFlags.Instance | BindingFlags.NonPublic, [typeof(string)])?.MakeGenericMethod(receiveActionPropertyInfo.PropertyType.GenericTypeArguments);
            MethodInfo? setReceiveAction = receiveActionPropertyInfo.GetValue(this)?.GetType().GetMethod(nameof(ReceiveAction<object>.SetReceiveAction));

            setReceiveAction?.Invoke(receiveActionPropertyInfo.GetValue(this), [methodInfo?.Invoke(this, [receiveActionPropertyInfo.Name])]);
        }
    }

    /// <summary>
    /// Gets the received action observable from property.
    /// </summary>
    /// <typeparam name="T">The type of the action function result.</typeparam>
    /// <param name="propertyName">The name of the property.</param>
    /// <returns>Returns the <see cref="IObservable{ReceiveActionData}"/>.</returns>
    private IObservable<ReceiveActionData<T>> GetObservableFromProperty<T>(string propertyName)
    {
        return externalConnectivity.ReceiveMachineInformations
            .Where(ra =>
            {
                PropertyInfo? property = ra.GetType().GetProperty(propertyName);
                if (property is null)
                {
                    return false;
                }

                return property.GetValue(ra) is not null;
            })
            .Select(ra =>
            {
                object? actionProperty = ra.GetType().GetProperty(propertyName)!.GetValue(ra)!;
                var observable = (IObservable<ReceiveActionData<T>>?)actionProperty!.GetType().GetProperty("ReceivedActionObservable")?.GetValue(actionProperty);
                var last = new[] { (ReceiveActionData<T>?)actionProperty!.GetType().GetProperty("ReceivedActionData")!.GetValue(actionProperty) };
                return observable!.StartWith(last!);
            })
            .Merge();
    }

    /// <summary>
    /// Gets the received action observable from property.
    /// </summary>
    /// <typeparam name="T">The type of the action function argument.</typeparam>
    /// <typeparam name="TReturn">The type of the action function return.</typeparam>
    /// <param name="propertyName">The name of the property.</param>
    /// <returns>Returns the <see cref="IObservable{ReceiveActionData{T, TReturn}}"/>.</returns>
    private IObservable<ReceiveActionData<T, TReturn>> GetObservableFromProperty<T, TReturn>(string propertyName)
    {
        return externalConnectivity.ReceiveMachineInformations.Where(re =>
        {
            PropertyInfo? property = re.GetType().GetProperty(propertyName);

            if (property is null)
            {
                return false;
            }

            return property.GetValue(re) is not null;
        }).Select(re =>
        {
            object? actionProperty = re.GetType().GetProperty(propertyName)!.GetValue(re)!;
            return (IObservable<ReceiveActionData<T, TReturn>>?)actionProperty!.GetType().GetProperty("ReceivedActionObservable")!.GetValue(actionProperty);
        }).Merge();
    }

    /// <summary>
    /// Gets the machine name.
    /// </summary>
    public ReceiveAction<string>? MachineName { get; private set; }

    /// <summary>
    /// Gets the manufacturer name.
    /// </summary>
    public ReceiveAction<string>? ManufacturerName { get; private set; }

    /// <summary>
    /// Gets the model name.
    /// </summary>
    public ReceiveAction<string>? ModelName { get; private set; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    public ReceiveAction<string>? SerialNumber { get; private set; }

    /// <summary>
    /// Gets the license request key.
    /// </summary>
    public ReceiveAction<string>? LicenseRequestKey { get; private set; }

    /// <summary>
    /// Gets the axes information.
    /// </summary>
    public ReceiveAction<IReadOnlyList<MachineAxisInfo>>? AxesInformation { get; private set; }
}
