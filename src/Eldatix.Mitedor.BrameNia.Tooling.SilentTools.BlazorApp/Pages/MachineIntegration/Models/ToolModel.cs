/*
 * Wraps a tool representation with its id, name and own list of CNC tool ids, and bases equality
 * and hashing on the id alone.
 */
using System;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;

public class ToolModel
{
    public ToolModel(IToolRepresentation tool)
    {
        this.Tool = tool ?? throw new ArgumentNullException(nameof(tool));

        this.Id = tool.Information.Id;
        this.Name = tool.Information.ToolName;

        // The spread builds a new list, so edits to it leave the tool's id collection unchanged.
        this.CncToolIds = [.. tool.Information.CncToolIds];
    }

    public IToolRepresentation Tool { get; }

    public string Id { get; }
    public string Name { get; }

    public List<int> CncToolIds { get; set; }

    public List<int> InvalidIndex { get; set; } = new List<int>();

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        var other = obj as ToolModel;
        // Models with matching Ids are equal even if names or id lists differ.
        return other != null ? this.Id.Equals(other.Id) : false;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    public override string ToString()
    {
        return Name;
    }
}
