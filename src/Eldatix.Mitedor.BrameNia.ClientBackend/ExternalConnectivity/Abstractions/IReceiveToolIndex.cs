/*
 * Exposes the received current tool index as a nullable int ReceiveAction, with a default GetAll
 * that returns it through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveToolIndex : ICanSetServiceEnabled
{
    ReceiveAction<int?> CurrentToolIndex { get; }
    
    IReadOnlyList<IReceiveActionFunction> GetAll()
    {
        var type = GetType();

        var receiveToolIndexPropertyNames = typeof(IReceiveToolIndex)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        // The filter works as in the other GetAll defaults, so the list holds CurrentToolIndex or
        // is empty when that property is null.
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(IReceiveActionFunction)) &&
                           receiveToolIndexPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<IReceiveActionFunction>()
            .ToList()
            .AsReadOnly();
    }
}
