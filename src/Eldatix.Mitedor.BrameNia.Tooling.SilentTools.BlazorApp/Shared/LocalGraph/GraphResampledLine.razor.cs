/*
 * Draws a line chart through a JavaScript module. When parameters are set and Data is non-null and
 * differs from the last one drawn, it is serialized to JSON and sent with the display options and
 * this instance's id. Disposal asks the module to drop that id, then releases the module.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;


using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public partial class GraphResampledLine: SubscribingComponent, IAsyncDisposable
{
    private IJSObjectReference module;


    [Parameter]
    public bool IsVerboseModeActive { get; set; }

    [Parameter]
    public bool IsXTime { get; set; } = true;

    [Parameter]
    public (int?, int?) AxisTicks { get; set; }

    private string OutputId => "LineGraph_" + GUID;

    [Parameter]
    public ResampledLineData Data { get; set; }
    public ResampledLineData _data { get; set; }

    /// <summary>
    /// One id per instance, naming the output element and keying the chart in the module.
    /// </summary>
    private Guid GUID = Guid.NewGuid();

    protected override async Task OnParametersSetAsync()
    {
        if (Data != null)
        {
            if (_data == null || Data != _data)
            {
                _data = Data;
                // The module is imported on the first draw only and reused afterwards.
                module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/module/GraphResampledLine.js");

                // IncludeFields makes the serializer write public fields as well as properties.
                var options = new JsonSerializerOptions()
                {
                    IncludeFields = true,
                };

                await module.InvokeVoidAsync("getStarted", GUID.ToString(), JsonSerializer.Serialize(_data, options), OutputId, IsVerboseModeActive, IsXTime, new[] {AxisTicks.Item1, AxisTicks.Item2});
            }
        }
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // The module is null when no data was ever drawn, so there is nothing to tell it.
        if(module != null)
        {
            await module.InvokeVoidAsync("dispose", GUID.ToString());
            await module.DisposeAsync();
        }
        base.Dispose();
    }

    [Inject]
    private IJSRuntime JS { get; set; }
}
