/*
 * Declares the received machine states, each a nullable boolean ReceiveAction, and a default
 * GetAll that collects them through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveStatus : ICanSetServiceEnabled
{
    ReceiveAction<bool?> SpindleRunning { get; }
    ReceiveAction<bool?> FeedAxisRunning { get; }
    ReceiveAction<bool?> RapidFeedActive { get; }
    ReceiveAction<bool?> ProgramRunning { get; }
    ReceiveAction<bool?> CutValid { get; }
    ReceiveAction<bool?> ToolChangeActive { get; }
    ReceiveAction<bool?> ReducedMonitoring { get; }
    ReceiveAction<bool?> ProcessActive { get; }

    IReadOnlyList<IReceiveActionFunction> GetAll()
    {
        // GetType returns the implementing class, so its public properties are read and not just
        // the interface's.
        var type = GetType();

        var receiveStatusPropertyNames = typeof(IReceiveStatus)
            .GetProperties()
            .Select(p => p.Name)
            .ToList();
        
        // Keeping only names that IReceiveStatus itself declares leaves out extra
        // IReceiveActionFunction properties of the implementer. OfType then drops null values, so
        // an unset state is missing from the list, not null in it.
        return type
            .GetProperties()
            .Where(p => p.PropertyType.IsAssignableTo(typeof(IReceiveActionFunction)) &&
                           receiveStatusPropertyNames.Contains(p.Name))
            .Select(p => p.GetValue(this))
            .OfType<IReceiveActionFunction>()
            .ToList()
            .AsReadOnly();
    }
}
