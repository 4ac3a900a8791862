/*
 * Creates named tool lists, refusing any name that does not fit the tool type, and converts a list
 * into a transfer object. CreateToolCollection logs the request, checks the name against the
 * type's id and returns null on a mismatch, so callers must handle a null result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording.Dto;
using Eldatix.Mitedor.BrameNia.ClientBackend.Tools;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Collections;

public static class ToolCollectionFactory
{
    public static ToolCollection<TTool>? CreateToolCollection<TTool>(string name)
        where TTool : ITooling
    {
        if (Log.CheckLogLevel(Common.Logging.LogLevel.Information))
        {
            Log.Write(Common.Logging.LogLevel.Information, $"Create Collection name:{name} type {typeof(TTool).Name}");
        }

        // verify this is a ModuleEx or SimulEx tool
        if (!IsNameTypeMatch(typeof(TTool), name))
        {
            if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
            {
                Log.Write(Common.Logging.LogLevel.Warning, $"Create Collection name:{name} != type {typeof(TTool).Name}");
            }

            return null;
        }

        return new ToolCollection<TTool>(name);
    }

    /// <summary>
    /// Only the Module and Simul types are recognised; every other tool type fails the check, so
    /// the factory returns null for it.
    /// </summary>
    private static bool IsNameTypeMatch(Type toolExType, string toolName)
    {
        string tooltype;

        if (toolExType == typeof(Module))
        {
            tooltype = Module.Id;
        }
        else if (toolExType == typeof(Simul))
        {
            tooltype = Simul.Id;
        }
        else
        {
            return false;
        }

        return IsNameType(tooltype, toolName);
    }

    /// <summary>
    /// The name must start with the id followed by a space. A name equal to the bare id, or the id
    /// directly followed by other text, does not match.
    /// </summary>
    private static bool IsNameType(string tooltype, string toolName)
    {
        return toolName.StartsWith(tooltype + " ");
    }
}

/// <summary>
/// The list itself holds the tools, and the name is fixed by the factory. The list can be filled or
/// changed with the ordinary List methods.
/// </summary>
public class ToolCollection<TTool> : List<TTool>, IToolCollection<TTool>
where TTool : ITooling
{
    public string Name { get; private set; }

    public ToolCollection(string name)
    {
        Name = name;
    }

    /// <summary>
    /// The tools are converted in list order, so the transfer object keeps the same order. An empty
    /// list gives an object with only the name set.
    /// </summary>
    public ToolCollectionDto ToToolCollectionDto()
    {
        var toolCollectionDto = new ToolCollectionDto
        {
            Name = Name,
        };

        foreach (TTool tool in this)
        {
            toolCollectionDto.Tools.Add(tool.ToToolDto());
        }

        return toolCollectionDto;
    }
}
