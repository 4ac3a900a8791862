/*
 * Supplies a Blazor component with a list of axis choices as (id, name) pairs, taken from the data
 * streams of every listed service or, if none are given, from the receive data stream
 * configuration.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

public partial class MachineChannelAxisConfiguration: ComponentBase
{
    [Parameter] public KeyValuePair<int, MachineChannelConfiguration> Channel { get; set; }
    [Parameter] public IReadOnlyList<(IReadOnlyList<ReceiveDataStreamInfo> DataStreams, Type ExternalServiceType)>? DataStreams { get; set; }
    [Parameter] public ReceiveDataStreamConfiguration? ReceiveDataStreamConfig { get; set; }

    /// <summary>
    /// Rebuilt on every read, so it follows the current parameter values.
    /// </summary>
    private List<(string, string)> Axes => ReturnAxes();

    private List<(string, string)> ReturnAxes()
    {
        // DataStreams wins whenever it is set, even if empty; ReceiveDataStreamConfig is used only
        // when it is null.
        if (DataStreams != null)
            return DataStreams.SelectMany(s => s.DataStreams).Select(ds => (ds.Id, ds.Name)).ToList() ?? new List<(string, string)>();
        else if (ReceiveDataStreamConfig != null)
            return ReceiveDataStreamConfig.ReceiveDataStreams.Select(s => (s.Value.StreamId, s.Value.Name)).ToList();

        return new List<(string, string)>();
    }
}
