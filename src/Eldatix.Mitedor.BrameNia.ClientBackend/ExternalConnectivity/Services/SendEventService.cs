/*
 * Builds each event-sending function of this service by reflection, so one call reaches the
 * same-named function on every connection in IExternalConnectivity.SendEvents. The constructor
 * reads this service's entry from ExternalConnectivitySettings to decide which functions start
 * enabled. It then gives each property that matches ISendEvent by name a support check and a send
 * action. Both query the connections' same-named properties at call time.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

public class SendEventService : ISendEvent, ICanSetServiceEnabled
{
    private readonly IExternalConnectivity externalConnectivity;
    public Guid Id { get; } = Guid.Parse("bcb5af03-6c58-47ff-85fd-77cd8bf62fbd");

    public Guid ServiceType { get; } = Guid.Parse("ef7bae79-61fd-44a0-8b96-2ddd0d3c3514");

    public SendEventService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;
        ServiceConfig serviceConfig;
        // Looks up the config by the service Id in string form. When it is absent, a local config
        // with no entries is used, so every function defaults to enabled.
        if (!externalConnectivitySettings.TryGetValue(Id.ToString(), out serviceConfig!))
        {
            serviceConfig = new ServiceConfig() { ServiceId = Id, ServiceType = ServiceType };
        }

        serviceConfig.EnabledFunctions ??= new Dictionary<string, bool>();
        var enabledFunctions = serviceConfig.EnabledFunctions;


        // Matches this class's properties to ISendEvent properties by name. The foreach variable
        // is scoped per iteration, so each lambda below captures its own property.
        foreach (var sendEventPropertyInfo in GetType().GetProperties().Where(p => typeof(ISendEvent).GetProperties().Any(se => se.Name == p.Name)))
        {
            // Runs anew on each call and reports true if any current connection has a same-named
            // SendEventFunction that is supported.
            Func<bool> isSupported = () =>
            {
                return externalConnectivity.SendEvents.Any(se => { var property = se.GetType().GetProperty(sendEventPropertyInfo.Name); if (property != null) { if (property.GetValue(se) is SendEventFunction sendEvent) { return sendEvent.IsSupported; } } return false; });
            };
            // Starts the same-named function on every connection, awaits all of them together and
            // returns the smallest result by SendEventResult's ordering.
            Func<int?, Task<SendEventResult>> action = async channelIndex =>
            {
                var sendEventTasks = new List<Task<SendEventResult>>();

                foreach (var sendEvent in externalConnectivity.SendEvents)
                {
                    var property = sendEvent.GetType().GetProperty(sendEventPropertyInfo.Name)?.GetValue(sendEvent);
                    if (property is SendEventFunction sendEventProperty)
                    {
                        sendEventTasks.Add(sendEventProperty.SendEventAsync(channelIndex));
                    }
                }

                var result = await Task.WhenAll(sendEventTasks);

                return result.Min();
            };
            // Requires a constructor on the property type that takes these four arguments in this
            // order. A name missing from EnabledFunctions counts as enabled.
            var sendEventInstance = Activator.CreateInstance(sendEventPropertyInfo.PropertyType, isSupported, sendEventPropertyInfo.Name, action, enabledFunctions.GetValueOrDefault(sendEventPropertyInfo.Name, true));
            sendEventPropertyInfo.SetValue(this, sendEventInstance);
        }
    }

    /// <summary>
    /// Assigned only by the reflection loop in the constructor.
    /// </summary>
    public SendEventFunction LoadOutsideOfLimit { get; private set; }

    public SendEventFunction VibrationOutsideOfLimit { get; private set; }

    public SendEventFunction DeflectionOutsideOfLimit { get; private set; }

    public SendEventFunction TemperatureOutsideOfLimit { get; private set; }

    public SendEventFunction SupplyVoltageLow { get; private set; }


    public SendEventFunction SystemUnavailable { get; private set; }

    public SendEventFunction ClearAlarms { get; private set; }
}
