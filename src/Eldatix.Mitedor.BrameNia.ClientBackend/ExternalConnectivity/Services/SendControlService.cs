/*
 * Presents one combined send-control surface over every send control in the external connectivity
 * layer, so a single call forwards a value to all of them. Named send-data streams are created by
 * reflection from the properties ISendControl declares. Feed and speed overrides are kept per
 * channel index in dictionaries built from the union of channels across all controls. Enabled
 * flags and minimum update periods come from this service's settings entry. When the external
 * service collection changes, the handler rebinds the send actions, adds or drops channels to
 * match, and only then signals SendControlUpdated.
 */
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

public class SendControlService : ISendControl, ICanSetServiceEnabled
{
    public Guid Id { get; } = Guid.Parse("e2abd7af-e2f0-4e2b-816e-9da1e1648a69");
    public Guid ServiceType { get; } = Guid.Parse("0d59ac17-04be-4988-80e9-9bd437bc5f15");

    public SendDataInfo<bool> OverridesEnabled { get; private set; }

    /// <summary>
    /// Each read wraps the live dictionary in a read-only view. A view obtained earlier still shows
    /// channels that the change handler later adds or removes.
    /// </summary>
    public IReadOnlyDictionary<int, SendDataInfo<double>> FeedOverrides => feedOverrides.AsReadOnly();
    public IReadOnlyDictionary<int, SendDataInfo<double>> SpeedOverrides => speedOverrides.AsReadOnly();

    private readonly IExternalConnectivity externalConnectivity;
    private readonly Dictionary<int, SendDataInfo<double>> feedOverrides = [];
    private readonly Dictionary<int, SendDataInfo<double>> speedOverrides = [];
    private readonly ISettingsManager settingsManager;
    /// <summary>
    /// Fires only after the change handler has finished reconciling both override dictionaries, so
    /// subscribers read the updated state.
    /// </summary>
    private readonly Subject<Unit> sendControlUpdated = new();

    public IObservable<Unit> SendControlUpdated => sendControlUpdated;

    public SendControlService(IExternalConnectivity externalConnectivity, ISettingsManager settingsManager)
    {
        this.externalConnectivity = externalConnectivity;
        this.settingsManager = settingsManager;

        Dictionary<string, ServiceConfig> ServiceConfigs = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;

        // Settings are keyed by the service Id as a string. With no saved entry a fresh config is
        // used, so every lookup below falls back to its default.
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

        serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= [];
        Dictionary<string, TimeSpan> minimumPeriodForSendData = serviceConfig.SendDataMinimumPeriodBetweenUpdates;

        // Enumerate over ISendControl properties that contains SendData
        IEnumerable<PropertyInfo> sendDataStreams = GetType().GetProperties().Where(p => typeof(ISendControl).GetProperties().Any(se => se.Name == p.Name && p.PropertyType.IsAssignableTo(typeof(ISendDataInfo))));

        // Only properties named as in ISendControl whose type implements ISendDataInfo qualify,
        // which keeps the FeedOverrides and SpeedOverrides dictionaries out of this loop. Each
        // qualifying type must be generic, with the payload as its first type argument.
        foreach (PropertyInfo sendDataStreamPropertyInfo in sendDataStreams)
        {
            // Evaluated on each call, so support tracks the current send controls. It is true if
            // any control has a same-named property holding a supported ISendDataInfo.
            Func<bool> isSupported = () => externalConnectivity.SendControls.Any(se =>
            {
                PropertyInfo? p = se.GetType().GetProperty(sendDataStreamPropertyInfo.Name);

                if (p != null)
                {
                    return p.GetValue(se) is ISendDataInfo sendDataInfo && sendDataInfo.IsSupported;
                }

                return false;
            });

            // Closes GetActionFromProperty over the property's payload type, for example bool for
            // OverridesEnabled, and calls it to get the fan-out action.
            object? sendAction = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(sendDataStreamPropertyInfo.PropertyType.GenericTypeArguments[0])?.Invoke(this, [sendDataStreamPropertyInfo.Name]);
            // Constructed with the support check, name, fan-out action, enabled flag (true when
            // absent from settings), a null fifth argument, the SendDataStream classification and
            // the minimum period. GetValueOrDefault gives TimeSpan.Zero when no period is saved.
            object? sendDataStream = Activator.CreateInstance(sendDataStreamPropertyInfo.PropertyType, isSupported, sendDataStreamPropertyInfo.Name, sendAction, enabledFunctions.GetValueOrDefault(sendDataStreamPropertyInfo.Name, true), null, ExternalFunctionClassification.SendDataStream, minimumPeriodForSendData.GetValueOrDefault(sendDataStreamPropertyInfo.Name));
            sendDataStreamPropertyInfo.SetValue(this, sendDataStream);
        }

        // Channels are the distinct union across all controls. If one control has feed channels 1
        // and 2 and another has 2 and 3, entries 1, 2 and 3 are each created once.
        foreach (int channelIndex in externalConnectivity.SendControls.SelectMany(sc => sc.FeedOverrides.Keys).Distinct())
        {
            // The id doubles as the settings key; for example, channel 2 gives FeedOverrideCh2. A
            // missing EnabledFunctions entry yields false here, whereas the property streams above
            // default to true.
            string id = $"FeedOverrideCh{channelIndex}";
            feedOverrides[channelIndex] = new SendDataInfo<double>(true,
                                                                   id,
                                                                   GetFeedOverrideSendActionFromChannelIndex(channelIndex),
                                                                   enabledFunctions.GetValueOrDefault(id),
                                                                   0,
                                                                   ExternalFunctionClassification.SendDataStream,
                                                                   minimumPeriodForSendData.GetValueOrDefault(id));
        }

        // Built the same way as the feed loop, keyed as SpeedOverrideCh followed by the channel
        // index.
        foreach (int channelIndex in externalConnectivity.SendControls.SelectMany(sc => sc.SpeedOverrides.Keys).Distinct())
        {
            string id = $"SpeedOverrideCh{channelIndex}";
            speedOverrides[channelIndex] = new SendDataInfo<double>(true,
                                                                   id,
                                                                   GetSpeedOverrideSendActionFromChannelIndex(channelIndex),
                                                                   enabledFunctions.GetValueOrDefault(id),
                                                                   0,
                                                                   ExternalFunctionClassification.SendDataStream,
                                                                   minimumPeriodForSendData.GetValueOrDefault(id));
        }

        // The cast requires ExternalServices to raise collection-change notifications. Without
        // this subscription, the fan-out actions and channel sets would stay as first built.
        if (externalConnectivity.ExternalServices != null)
        {
            ((INotifyCollectionChanged)externalConnectivity.ExternalServices).CollectionChanged += ExternalServicesChanged_CollectionChanged;
        }
    }

    /// <summary>
    /// Any collection change triggers a full rebuild, so the event args are not inspected.
    /// </summary>
    private void ExternalServicesChanged_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Enumerate over ISendControl properties that contains SendData
        IEnumerable<PropertyInfo> sendDataStreams = GetType().GetProperties().Where(p => typeof(ISendControl).GetProperties().Any(se => se.Name == p.Name && p.PropertyType.IsAssignableTo(typeof(ISendDataInfo))));

        foreach (PropertyInfo sendDataStreamPropertyInfo in sendDataStreams)
        {
            object? sendAction = GetType().GetMethod("GetActionFromProperty", BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(sendDataStreamPropertyInfo.PropertyType.GenericTypeArguments[0])?.Invoke(this, [sendDataStreamPropertyInfo.Name]);

            // Skips streams that are still null or whose type has no SetSendAction method.
            MethodInfo? setSendActionMethod = sendDataStreamPropertyInfo.GetValue(this)?.GetType().GetMethod("SetSendAction");

            if (setSendActionMethod == null)
            {
                continue;
            }

            _ = setSendActionMethod.Invoke(sendDataStreamPropertyInfo.GetValue(this), [sendAction]);
        }

        // Settings are read again so that channels created below pick up the current enabled flags
        // and periods.
        Dictionary<string, ServiceConfig> serviceConfigs = settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs;

        if (!serviceConfigs.TryGetValue(Id.ToString(), out ServiceConfig? serviceConfig))
        {
            serviceConfig = new ServiceConfig
            {
                ServiceId = Id,
                ServiceType = ServiceType,
            };
        }

        serviceConfig.EnabledFunctions ??= [];
        Dictionary<string, bool> enabledFunctions = serviceConfig.EnabledFunctions;

        serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= [];
        Dictionary<string, TimeSpan> minimumPeriodForSendData = serviceConfig.SendDataMinimumPeriodBetweenUpdates;

        // Materialised into a list so the set of live channels stays fixed while the dictionary is
        // updated and compared against it.
        List<int> currentFeedOverrideKeys = [.. externalConnectivity.SendControls.SelectMany(sc => sc.FeedOverrides.Keys).Distinct()];

        foreach (int channelIndex in currentFeedOverrideKeys)
        {
            SendDataInfo<double> current;
            // An existing channel keeps its SendDataInfo object, so anything holding it stays
            // attached, and only receives a fresh fan-out action. A new channel is created exactly
            // as in the constructor.
            if (feedOverrides.TryGetValue(channelIndex, out current))
            {
                current.SetSendAction(GetFeedOverrideSendActionFromChannelIndex(channelIndex));
            }
            else
            {
                string id = $"FeedOverrideCh{channelIndex}";
                feedOverrides[channelIndex] = new SendDataInfo<double>(true,
                                                                       id,
                                                                       GetFeedOverrideSendActionFromChannelIndex(channelIndex),
                                                                       enabledFunctions.GetValueOrDefault(id),
                                                                       0,
                                                                       ExternalFunctionClassification.SendDataStream,
                                                                       minimumPeriodForSendData.GetValueOrDefault(id));
            }
        }

        // Drops channels that no control reports any more. If the dictionary holds 1, 2 and 3 and
        // the live list is 1 and 3, channel 2 is removed.
        IEnumerable<int> toRemoveFeedOverride = feedOverrides.Keys.Except(currentFeedOverrideKeys);

        foreach (int channelIndex in toRemoveFeedOverride)
        {
            _ = feedOverrides.Remove(channelIndex);
        }

        // Speed overrides are reconciled the same way: rebind existing channels, add new ones,
        // drop stale ones.
        List<int> currentSpeedOverrideKeys = [.. externalConnectivity.SendControls.SelectMany(sc => sc.SpeedOverrides.Keys).Distinct()];

        foreach (int channelIndex in currentSpeedOverrideKeys)
        {
            SendDataInfo<double> current;
            if (speedOverrides.TryGetValue(channelIndex, out current))
            {
                current.SetSendAction(GetSpeedOverrideSendActionFromChannelIndex(channelIndex));
            }
            else
            {
                string id = $"SpeedOverrideCh{channelIndex}";
                speedOverrides[channelIndex] = new SendDataInfo<double>(true,
                                                                       id,
                                                                       GetSpeedOverrideSendActionFromChannelIndex(channelIndex),
                                                                       enabledFunctions.GetValueOrDefault(id),
                                                                       0,
                                                                       ExternalFunctionClassification.SendDataStream,
                                                                       minimumPeriodForSendData.GetValueOrDefault(id));
            }
        }

        IEnumerable<int> toRemoveSpeedOverride = speedOverrides.Keys.Except(currentSpeedOverrideKeys);

        foreach (int channelIndex in toRemoveSpeedOverride)
        {
            _ = speedOverrides.Remove(channelIndex);
        }

        // Raised last, after both dictionaries are reconciled.
        sendControlUpdated.OnNext(Unit.Default);
    }

    /// <summary>
    /// Captures the Send delegate of every control whose same-named property holds a
    /// SendDataInfo&lt;T&gt; at the time of the call. The returned action calls each one in the
    /// order the controls are enumerated, and does nothing if none matched. Because the list is
    /// fixed, the change handler must call this again to reach new controls.
    /// </summary>
    private Action<T> GetActionFromProperty<T>(string propertyName)
    {
        List<Action<T>> actionList = [];

        foreach (ISendControl send in externalConnectivity.SendControls)
        {
            if (send.GetType().GetProperty(propertyName)?.GetValue(send) is SendDataInfo<T> sendDataInfo)
            {
                actionList.Add(sendDataInfo.Send);
            }
        }

        return data =>
        {
            foreach (Action<T> action in actionList)
            {
                action.Invoke(data);
            }
        };
    }

    /// <summary>
    /// Collects the Send delegate of each control that has this feed channel. With none, an
    /// explicit no-op is returned. Otherwise the value goes to each in turn; for example, 80.0 on a
    /// channel held by two controls calls both Sends.
    /// </summary>
    private Action<double> GetFeedOverrideSendActionFromChannelIndex(int channelIndex)
    {
        List<Action<double>> actionList = [];

        foreach (ISendControl send in externalConnectivity.SendControls)
        {
            if (send.FeedOverrides.TryGetValue(channelIndex, out SendDataInfo<double>? info))
            {
                actionList.Add(info.Send);
            }
        }

        if (actionList.Count == 0)
        {
            return v => { return; };
        }

        return value =>
        {
            foreach (Action<double> action in actionList)
            {
                action.Invoke(value);
            }
        };
    }
    /// <summary>
    /// Works like the feed variant but reads SpeedOverrides, so a channel only some controls have
    /// reaches just those controls.
    /// </summary>
    private Action<double> GetSpeedOverrideSendActionFromChannelIndex(int channelIndex)
    {
        List<Action<double>> actionList = [];

        foreach (ISendControl send in externalConnectivity.SendControls)
        {
            if (send.SpeedOverrides.TryGetValue(channelIndex, out SendDataInfo<double>? info))
            {
                actionList.Add(info.Send);
            }
        }

        if (actionList.Count == 0)
        {
            return v => { return; };
        }

        return value =>
        {
            foreach (Action<double> action in actionList)
            {
                action.Invoke(value);
            }
        };
    }
}
