/*
 * Lists six outgoing measurement channels, each a SendDataInfo of LongIndexedValue<double>, and a
 * default GetAll that gathers them through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reflection;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ISendDataStream : ICanSetServiceEnabled
{
    SendDataInfo<LongIndexedValue<double>> Temperature { get; }
    SendDataInfo<LongIndexedValue<double>> Load { get; }
    SendDataInfo<LongIndexedValue<double>> Deflection { get; }
    SendDataInfo<LongIndexedValue<double>> SurfaceFinish { get; }
    SendDataInfo<LongIndexedValue<double>> Vibration { get; }
    SendDataInfo<LongIndexedValue<double>> ToolLevelAngle { get; }
    
    IReadOnlyList<ISendDataInfo> GetAll()
    {
        var type = GetType();

        var sendDataStreamPropertyNames = typeof(ISendDataStream)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        // Only properties named on ISendDataStream are kept, so the list holds at most these six.
        // Null ones are dropped, and the order follows GetProperties on the implementing type.
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(ISendDataInfo)) &&
                           sendDataStreamPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<ISendDataInfo>()
            .ToList()
            .AsReadOnly();
    }
}
