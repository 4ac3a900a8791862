/*
 * Builds a map from sensor module type IDs to the concrete classes in the assembly that defines
 * ISensorModuleType, using the keys of each class's static CompatibleDevicesDictionary.
 * StartStreamParametersHelper looks up the class for an ID in that map. It then calls the public
 * static Create method on the declared type of that class's StartStreamParameters property,
 * passing raw bytes. ValueResponse copies a plain Response and adds a typed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.ObjectModel;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics;

public static class SensorModuleTypeIdMap
{
    private static ReadOnlyDictionary<string, Type>? _IdMap;

    /// <summary>
    /// The map is built on first read and cached in _IdMap after that.
    /// </summary>
    public static ReadOnlyDictionary<string, Type> IdMap => _IdMap ?? (_IdMap = CreateTypeDictionary());

    private static ReadOnlyDictionary<string, Type> CreateTypeDictionary()
    {
        // Collect Assembly types compatible with ISensorModuleType
        var assembly = Assembly.GetAssembly(typeof(ISensorModuleType))!;
        var theTypes = assembly.GetTypes()
            .Where(theType => theType.IsClass && !theType.IsAbstract && typeof(ISensorModuleType).IsAssignableFrom(theType)).ToList();

        // Create ID-to-type dictionary
        var dictionary = new Dictionary<string, Type>();
        foreach (var theType in theTypes)
        {
            // Every matching class must have a static CompatibleDevicesDictionary property;
            // GetValue(null) reads it without an instance, and a class without it makes this line
            // throw.
            var compatibleDictionary = (IReadOnlyDictionary<string, string>)theType.GetProperty("CompatibleDevicesDictionary")!.GetValue(null)!;
            foreach (var sensorModuleTypeId in compatibleDictionary.Keys)
            {
                // Add throws if two classes list the same ID, so each ID must belong to only one
                // class.
                dictionary.Add(sensorModuleTypeId, theType);
            }
        }

        return new ReadOnlyDictionary<string, Type>(dictionary);
    }
}

public static class StartStreamParametersHelper
{
    public static IStartStreamParameters? CreateFromSensorModuleDeviceTypeString(string sensorModuleTypeString, params byte[] inputBytes)
    {
        if (SensorModuleTypeIdMap.IdMap.TryGetValue(sensorModuleTypeString, out var theType))
        {
            // Only the property's declared type is used, so no instance of the class is needed.
            var StartStreamParametersType = theType.GetProperty("StartStreamParameters")?.PropertyType;
            if (StartStreamParametersType != null)
            {
                var createMethod =
                    StartStreamParametersType.GetMethod("Create",
                        BindingFlags.Static | BindingFlags.Public);
                if (createMethod != null)
                {
                    // The byte array goes in as the single argument, so Create must take one
                    // byte[] parameter.
                    return (IStartStreamParameters?)createMethod.Invoke(null, new object?[] { inputBytes });
                }
            }
        }

        // An unknown ID, a missing StartStreamParameters property or a missing Create method all
        // return null.
        return null;
    }

    public static IStartStreamParameters? CreateStartStreamParameters(this ElectronicMetadata electronicMetadata)
    {
        return CreateFromSensorModuleDeviceTypeString(electronicMetadata.ElectronicType, electronicMetadata.StartStreamParameters);
    }
}

public class StreamDataReceivedEventArgs : EventArgs
{
    public DateTime ReceivedTime { get; }

    public StreamDataReceivedEventArgs(DateTime receivedTime)
    {
        ReceivedTime = receivedTime;
    }
}

public class ValueResponse<T> : Response
{
    public T? Value { get; internal set; }

    public ValueResponse()
    {

    }
    /// <summary>
    /// Copies every field of the plain response so that a typed Value can be attached by the next
    /// constructor.
    /// </summary>
    public ValueResponse(Response genericResponse)
    {
        ReceivedPacket = genericResponse.ReceivedPacket;
        IsTimeout = genericResponse.IsTimeout;
        ReceivedTime = genericResponse.ReceivedTime;
        ResponseTime = genericResponse.ResponseTime;
        SentRequest = genericResponse.SentRequest;
        Error = genericResponse.Error;
        ErrorDescription = genericResponse.ErrorDescription;
        IsSuccessful = genericResponse.IsSuccessful;
    }

    public ValueResponse(Response genericResponse, T value) : this(genericResponse)
    {
        Value = value;
    }
}
