/*
 * Holds outgoing control values: feed and speed overrides keyed by int, an enable flag, and a
 * signal for updates. GetAll flattens them into one list of ISendDataInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ISendControl : ICanSetServiceEnabled
{
    IReadOnlyDictionary<int, SendDataInfo<double>> FeedOverrides { get; }
    IReadOnlyDictionary<int, SendDataInfo<double>> SpeedOverrides { get; }
    SendDataInfo<bool> OverridesEnabled { get; }
    IObservable<Unit> SendControlUpdated { get; }

    IReadOnlyList<ISendDataInfo> GetAll()
    {
        var type = GetType();

        var sendControlPropertyNames = typeof(ISendControl)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        // The first part keeps single ISendDataInfo properties named on ISendControl, which here
        // is OverridesEnabled. The second part appends the values of every IReadOnlyDictionary<,>
        // property whose value type is SendDataInfo<double>, with no name filter. These
        // dictionaries must be non-null and keyed by int, or the cast and .Values throw.
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(ISendDataInfo)) &&
                           sendControlPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<ISendDataInfo>()
            .Concat(type
                .GetProperties()
                .Where(p => p.PropertyType.IsGenericType &&
                            p.PropertyType.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>) && 
                            p.PropertyType.GenericTypeArguments[1] == typeof(SendDataInfo<double>))
                .SelectMany(p => ((IReadOnlyDictionary<int, SendDataInfo<double>>)p.GetValue(this))!.Values))
            .ToList()
            .AsReadOnly();
    }
}
