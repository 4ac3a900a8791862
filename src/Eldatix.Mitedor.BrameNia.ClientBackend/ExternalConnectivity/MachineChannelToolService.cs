using Eldatix.Mitedor.Common.Collections;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;

using System.Linq;

public class MachineChannelToolService
{
    /// <summary>
    /// Gets the mapping of machine channel indices to active tools.
    /// </summary> 
    public ObservableConcurrentDictionary<int, IToolRepresentation> ActiveTools { get; } = new();

    /// <summary>
    /// Gets the matching active tool for a machine channel, if any.
    /// </summary>
    /// <param name="channel">The channel index.</param>
    public IToolRepresentation GetToolRepresentation(int channel)
    {
        return this.ActiveTools.TryGetValue(channel, out var tool) ? tool : null;
    }


    /// <summary>
    /// Finds the machine channel matching a tracked tool, if any.
    /// </summary>
    /// <param name="tool">The active tool.</param>
    public int? GetChannel(IToolRepresentation tool)
    {
        if (tool?.DeviceName == null)
            return default;

        return this.ActiveTools
            .Where(ActiveTools => ActiveTools.Value.DeviceName == tool.DeviceName)
            .Select(ActiveTools => (int?)ActiveTools.Key)
            .FirstOrDefault();
    }

    public void UpdateActiveTools(int? channel, IToolRepresentation tool)
    {
        if (!channel.HasValue)
            return;

        var ch = channel.Value;
        if (this.ActiveTools.TryGetValue(ch, out var oldTool))
        {
            if (tool == null)
                this.ActiveTools.TryRemove(ch, out oldTool);
            else
                this.ActiveTools[ch] = tool;
        }
        else if (tool != null)
            this.ActiveTools.TryAdd(ch, tool);

        if (tool != null)
        {
            tool.StateChanged += OnToolStateChanged;

            void OnToolStateChanged(object s, Common.ValueChangedEventArgs<ToolRepresentationState> e)
            {
                if (e.NewValue == ToolRepresentationState.Disconnecting)
                {
                    if (this.ActiveTools.TryGetValue(ch, out var current) && ReferenceEquals(current, tool))
                        this.ActiveTools.TryRemove(ch, out oldTool);
                    tool.StateChanged -= OnToolStateChanged;
                }
            }
        }
    }
}
