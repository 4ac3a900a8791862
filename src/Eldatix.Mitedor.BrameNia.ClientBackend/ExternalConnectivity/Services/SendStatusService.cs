/*
 * Exposes ToolConnectedAndReady as a SendDataInfo<bool> that forwards to every provider in
 * externalConnectivity.SendStatuses with a property of the same name. Properties named on
 * ISendStatus are found by reflection and built from the stored service settings. A change to the
 * external-service collection rebuilds each forwarding delegate and swaps it in through
 * SetSendAction.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System.Collections.Specialized;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

public class SendStatusService : ISendStatus, ICanSetServiceEnabled
{
    private readonly IExternalConnectivity externalConnectivity;
    public Guid Id { get; } = Guid.Parse("1804db98-82b0-4037-acc9-a63c769f0bbc");

    public Guid ServiceType { get; } = Guid.Parse("f0bd6f11-d958-45c6-89cf-a4a4724ae6af");

    public SendStatusService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;
        ServiceConfig serviceConfig;
        // A missing entry yields a local default config that is never stored, so functions default
        // to enabled.
        if (!externalConnectivitySettings.TryGetValue(Id.ToString(), out serviceConfig!))
        {
            serviceConfig = new ServiceConfig() { ServiceId = Id, ServiceType = ServiceType };
        }

        // Creating the dictionary changes a stored config in place; unlike SendDataStreamService,
        // no minimum-period map is read.
        serviceConfig.EnabledFunctions ??= new Dictionary<string, bool>();
        var enabledFunctions = serviceConfig.EnabledFunctions;


        // Each matching property must be generic, because its first type argument becomes T for
        // GetActionFromProperty.
        foreach (var sendDataStreamPropertyInfo in GetType().GetProperties().Where(p => typeof(ISendStatus).GetProperties().Any(se => se.Name == p.Name)))
        {
            // Evaluated on each call: true once any status provider has a same-named ISendDataInfo
            // that reports IsSupported.
            Func<bool> isSupported = () =>
            {
                return externalConnectivity.SendStatuses.Any(se => { var property = se.GetType().GetProperty(sendDataStreamPropertyInfo.Name); if (property != null) { if (property.GetValue(se) is ISendDataInfo sendDataInfo) { return sendDataInfo.IsSupported; } } return false; });
            };
            var action = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(sendDataStreamPropertyInfo.PropertyType.GenericTypeArguments[0])?.Invoke(this, [sendDataStreamPropertyInfo.Name]);
            
            // Classified as Send, with null passed where SendDataStreamService passes the minimum
            // period between updates.
            var sendDataInfoInstance = Activator.CreateInstance(sendDataStreamPropertyInfo.PropertyType, isSupported, sendDataStreamPropertyInfo.Name, action, enabledFunctions.GetValueOrDefault(sendDataStreamPropertyInfo.Name, true), null, ExternalFunctionClassification.Send, null);
            sendDataStreamPropertyInfo.SetValue(this, sendDataInfoInstance);
        }

        // ExternalServices must implement INotifyCollectionChanged, or the cast throws.
        if (externalConnectivity.ExternalServices != null)
        {
            ((INotifyCollectionChanged)externalConnectivity.ExternalServices).CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// Rebuilds each forwarding delegate from the current providers; a property is skipped when its
    /// value is null or has no public SetSendAction method.
    /// </summary>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var property in GetType().GetProperties().Where(p => typeof(ISendStatus).GetProperties().Any(se => se.Name == p.Name)))
        {
            var action = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(property.PropertyType.GenericTypeArguments[0])?.Invoke(this, [property.Name]);
            var setSendAction = property.GetValue(this)?.GetType().GetMethod("SetSendAction");
            if (setSendAction == null)
            {
                continue;
            }

            setSendAction.Invoke(property.GetValue(this), [action]);
        }
    }

    /// <summary>
    /// Captures the providers present now; if no provider matches, the returned delegate does
    /// nothing.
    /// </summary>
    private Action<T> GetActionFromProperty<T>(string propertyName)
    {
        var actionList = new List<Action<T>>();

        foreach (var sendStatus in externalConnectivity.SendStatuses)
        {
            var property = sendStatus.GetType().GetProperty(propertyName)?.GetValue(sendStatus);
            if (property is SendDataInfo<T> sendDataInfo)
            {
                // Send is added directly, with no connection check, so it is called for every
                // matching provider whether or not it is connected.
                actionList.Add(sendDataInfo.Send);
            }
        }

        return new Action<T>(data =>
        {
            foreach (var action in actionList)
            {
                action(data);
            }
        });
    }

    /// <summary>
    /// Assigned by reflection in the constructor; default! only satisfies nullability until then.
    /// </summary>
    public SendDataInfo<bool> ToolConnectedAndReady { get; private set; } = default!;
}
