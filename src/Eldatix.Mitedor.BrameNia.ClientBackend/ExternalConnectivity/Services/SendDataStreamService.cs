/*
 * Exposes a set of outgoing measurement streams as SendDataInfo values, each forwarding a value to
 * every provider in externalConnectivity.SendDataStreams that has a property of the same name. The
 * constructor finds these properties by reflection and builds each one from the stored service
 * settings. When the external-service collection changes, each forwarding delegate is rebuilt and
 * swapped in through SetSendAction.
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

public class SendDataStreamService : ISendDataStream, ICanSetServiceEnabled
{
    private readonly IExternalConnectivity externalConnectivity;
    /// <summary>
    /// Its string form is the key used to look up this service's entry in ServiceConfigs.
    /// </summary>
    public Guid Id { get; } = Guid.Parse("10c2d379-0cdc-4b03-a28a-162bab7a1dad");

    public Guid ServiceType { get; } = Guid.Parse("e029f9a6-21de-43b3-bea4-e8a872a8e22f");

    public SendDataStreamService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;
        ServiceConfig serviceConfig;
        // A missing entry yields a local default config that is never stored, so every function
        // starts enabled with a default TimeSpan minimum period.
        if (!externalConnectivitySettings.TryGetValue(Id.ToString(), out serviceConfig!))
        {
            serviceConfig = new ServiceConfig() { ServiceId = Id, ServiceType = ServiceType };
        }

        // Null dictionaries are replaced on the config object itself, so a stored entry is changed
        // in place.
        serviceConfig.EnabledFunctions ??= new Dictionary<string, bool>();
        var enabledFunctions = serviceConfig.EnabledFunctions;

        serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= new Dictionary<string, TimeSpan>();
        var sendDataMinimumPeriodBetweenUpdates = serviceConfig.SendDataMinimumPeriodBetweenUpdates;


        // Only public properties whose names also appear on ISendDataStream are wired, and each
        // must be generic because its first type argument is read below.
        foreach (var sendDataStreamPropertyInfo in GetType().GetProperties().Where(p => typeof(ISendDataStream).GetProperties().Any(se => se.Name == p.Name)))
        {
            // Evaluated on each call, so it reflects the current providers: true once any provider
            // has a same-named ISendDataInfo that reports IsSupported.
            Func<bool> isSupported = () =>
            {
                return externalConnectivity.SendDataStreams.Any(se => { var property = se.GetType().GetProperty(sendDataStreamPropertyInfo.Name); if (property != null) { if (property.GetValue(se) is ISendDataInfo sendDataInfo) { return sendDataInfo.IsSupported; } } return false; });
            };
            // Calls GetActionFromProperty<T> by reflection, with T taken from the property type;
            // for Temperature, T is LongIndexedValue<double>.
            var action = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(sendDataStreamPropertyInfo.PropertyType.GenericTypeArguments[0])?.Invoke(this, [sendDataStreamPropertyInfo.Name]);
            
            // The arguments are positional and must match a SendDataInfo constructor.
            var sendDataInfoInstance = Activator.CreateInstance(sendDataStreamPropertyInfo.PropertyType, isSupported, sendDataStreamPropertyInfo.Name, action, enabledFunctions.GetValueOrDefault(sendDataStreamPropertyInfo.Name, true), null, ExternalFunctionClassification.SendDataStream, sendDataMinimumPeriodBetweenUpdates.GetValueOrDefault(sendDataStreamPropertyInfo.Name));
            sendDataStreamPropertyInfo.SetValue(this, sendDataInfoInstance);
        }

        // The cast requires ExternalServices to implement INotifyCollectionChanged.
        if (externalConnectivity.ExternalServices != null)
        {
            ((INotifyCollectionChanged)externalConnectivity.ExternalServices).CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var property in GetType().GetProperties().Where(p => typeof(ISendDataStream).GetProperties().Any(se => se.Name == p.Name)))
        {
            var action = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(property.PropertyType.GenericTypeArguments[0])?.Invoke(this, [property.Name]);
            // The lookup is skipped when the current value is null or its type has no public
            // SetSendAction method.
            var setSendAction = property.GetValue(this)?.GetType().GetMethod("SetSendAction");
            if (setSendAction == null)
            {
                continue;
            }
            
            setSendAction.Invoke(property.GetValue(this), [action]);
        }
    }

    /// <summary>
    /// Providers are captured when this runs, so providers added later are reached only after a
    /// rebuild; if no provider matches, the returned delegate does nothing.
    /// </summary>
    private Action<T> GetActionFromProperty<T>(string propertyName)
    {
        var actionList = new List<Action<T>>();

        foreach (var sendDataStream in externalConnectivity.SendDataStreams)
        {
            var localSendDataStream = sendDataStream;

            var property = sendDataStream.GetType().GetProperty(propertyName)?.GetValue(sendDataStream);
            if (property is SendDataInfo<T> sendDataInfo)
            {
                actionList.Add(new(value => 
                {
                    // A value goes only to providers that are IExternalService and Connected when
                    // it is sent; with two Temperature providers, one connected and one not, only
                    // the connected one receives it.
                    if (localSendDataStream is IExternalService externalService && externalService.ConnectionStatus == ExternalServiceStatus.Connected)
                    {
                        sendDataInfo.Send(value);
                    }
                }));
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
    /// These setters are filled by reflection in the constructor; default! only satisfies
    /// nullability until then.
    /// </summary>
    public SendDataInfo<LongIndexedValue<double>> Temperature { get; private set; } = default!;

    public SendDataInfo<LongIndexedValue<double>> Load { get; private set; } = default!;

    public SendDataInfo<LongIndexedValue<double>> Deflection { get; private set; } = default!;
    
    public SendDataInfo<LongIndexedValue<double>> SurfaceFinish { get; private set; } = default!;

    public SendDataInfo<LongIndexedValue<double>> Vibration { get; private set; } = default!;

    public SendDataInfo<LongIndexedValue<double>> ToolLevelAngle { get; private set; } = default!;
}
