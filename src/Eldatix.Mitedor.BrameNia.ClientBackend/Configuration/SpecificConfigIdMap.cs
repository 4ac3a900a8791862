/*
 * Lazily builds and caches a read-only map from a Guid to each concrete ISpecificConfig class in
 * that interface's assembly, keyed by the class's public static ConfigTypeGuid field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;


namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

public static class SpecificConfigIdMap
{
    private static ReadOnlyDictionary<Guid, Type>? _IdMap = null;

    public static ReadOnlyDictionary<Guid, Type> IdMap
    {
        get 
        {
            _IdMap ??= CreateTypeDictionary();

            return _IdMap;
        }
    }

    private static ReadOnlyDictionary<Guid, Type> CreateTypeDictionary()
    {
        var typeDict = new Dictionary<Guid, Type>();

        var types = Assembly.GetAssembly(typeof(ISpecificConfig))?.GetTypes().Where(theType => theType.IsClass && !theType.IsAbstract && typeof(ISpecificConfig).IsAssignableFrom(theType));
        if (types != null)
        {
            foreach (var type in types)
            {
                var idProperty = type.GetField("ConfigTypeGuid", BindingFlags.Public | BindingFlags.Static);
                if (idProperty != null)
                {
                    // The value is parsed from its string form; a class lacking the field or
                    // holding an unparsable value is left out.
                    if (Guid.TryParse(idProperty.GetValue(null)?.ToString(), out var id))
                    {
                        // Two classes with the same Guid make Add throw, which escapes the IdMap
                        // getter and leaves the cache unset.
                        typeDict.Add(id, type);
                    }
                }
            }
        }

        return new ReadOnlyDictionary<Guid, Type>(typeDict);
    }
}
