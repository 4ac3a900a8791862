/*
 * Exposes one outgoing flag, whether the tool is connected and ready, with a GetAll that uses the
 * same reflection filter as the other interfaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ISendStatus : ICanSetServiceEnabled
{
    SendDataInfo<bool> ToolConnectedAndReady { get; }

    IReadOnlyList<ISendDataInfo> GetAll()
    {
        var type = GetType();

        var sendStatusPropertyNames = typeof(ISendStatus)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        // The list is empty when ToolConnectedAndReady is null, because OfType discards null
        // values.
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(ISendDataInfo)) &&
                           sendStatusPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<ISendDataInfo>()
            .ToList()
            .AsReadOnly();
    }
}
