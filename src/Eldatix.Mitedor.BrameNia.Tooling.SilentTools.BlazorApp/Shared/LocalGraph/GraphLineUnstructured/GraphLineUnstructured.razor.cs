/*
 * Shows a titled tile that holds a browser-side line chart and feeds values to it from .NET
 * through a JavaScript module. After the first render the module is imported once and told to draw
 * into a div whose id is unique to this instance; later calls push datapoints and open or close
 * named zones. Every call to the module is keyed by Title, and each public method does nothing
 * while the module is not yet loaded. Disposing releases the module and the data subscription.
 */
using System;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.Common.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.GraphLineUnstructured
{
    public class GraphLineUnstructured : SubscribingComponent
    {
        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private ICurrentToolService CurrentToolService { get; set; } = null!;

        /// <summary>
        /// Placement holds grid position classes, and a trailing space is appended before the
        /// string becomes Tile's CssClass.
        /// </summary>
        private string tileCssString => Placement + " ";

        /// <summary>
        /// A fresh GUID for each instance keeps DOM ids distinct when several graphs share a page;
        /// the sidecar div reuses this id with an "_sidecar" suffix.
        /// </summary>
        readonly string areaGraphId = $"areaGraph_{Guid.NewGuid():N}";

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public string Placement { get; set; } = $"grs-1 gcs-1 gre-end gce-end";

        /// <summary>
        /// Stays null until the import in InitiateModule completes, and every method that calls
        /// into the chart checks it first.
        /// </summary>
        private IJSObjectReference? module = null;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Tile>(0);
            __builder.AddComponentParameter(1, "CssClass", tileCssString);
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "radiusHiderContainer");
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "radiusHider");
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "graphLiberator");
                __builder2.OpenElement(9, "div");
                // The chart script finds its drawing area by this id, which is passed to it in
                // InitiateRender.
                __builder2.AddAttribute(10, "id", areaGraphId);
                __builder2.AddAttribute(11, "class", "w-100 h-100 position-relative");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(12, "\n            ");
                __builder2.OpenElement(13, "div");
                __builder2.AddAttribute(14, "class", "graphSideCar");
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "id", areaGraphId + "_sidecar");
                __builder2.AddAttribute(17, "class", "w-100 h-100 position-relative");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(18, "\n    ");
                __builder2.OpenElement(19, "h5");
                __builder2.AddAttribute(20, "class", "text-uppercase pe-5 tileTitle z-0");
                __builder2.AddContent(21, Title);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The target divs only exist in the DOM after the first render, so the module is
            // loaded at this point and not in earlier lifecycle steps.
            if (firstRender)
            {
                await InitiateModule();
            }

            await base.OnAfterRenderAsync(firstRender);
        }



        public async Task InitiateModule()
        {
            // Prevents a second import if this is called again after a successful load.
            if (module != null)
                return;

            if (JS != null)
            {
                // The ticks query value makes each import URL distinct, so the browser fetches the
                // script again instead of reusing a cached copy.
                module = await JS.InvokeAsync<IJSObjectReference>("import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/Shared/LocalGraph/GraphLineUnstructured/GraphLineUnstructured.razor.js?v={DateTime.Now.Ticks}");
                await InitiateRender();
            }

        }

        public async Task InitiateRender()
        {
            if (module != null)
            {
                try
                {
                    // Title, which keys the chart, is passed along with the container id; later
                    // AddDatapoint and zone calls must use the same Title to reach this chart.
                    await module.InvokeVoidAsync("initiate", Title, areaGraphId, "0", "195", "122");
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Could not initiate render of unstructured line graph");
                }
            }
        }

        public void UpdateValue(double value)
        {
            if (module != null)
            {
                try
                {
                    // The JavaScript call is started without awaiting, so UpdateValue returns at
                    // once and can be called from synchronous code.
                    _ = module.InvokeVoidAsync("AddDatapoint", Title, value);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Could not add datapoint to unstructured line graph");
                }
            }
        }

        public string ZoneAdd(GraphZoneType type)
        {
            // The id is created here so that the caller can later pass it to ZoneEnd to close the
            // same zone; the zone kind is sent to the script as its enum member name.
            var id = System.Guid.NewGuid().ToString("N");

            if (module != null)
            {
                try
                {
                    _ = module.InvokeVoidAsync("zoneStart", Title, Enum.GetName(type), id);
                    return id;
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Could not add zone to unstructured line graph");
                }
            }
            // An empty string means no zone was started because the module was not loaded.
            return string.Empty;
        }

        public void ZoneEnd(string zoneId)
        {
            if (module != null)
            {
                try
                {
                    _ = module.InvokeVoidAsync("zoneEnd", Title, zoneId);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Could not add zone to unstructured line graph");
                }
            }
        }

        public override void Dispose()
        {
            if (module != null)
            {
                try
                {
                    // Unsubscribing and releasing the module both happen only when a module was
                    // loaded.
                    UnsubscribeData();
                    _ = module.DisposeAsync();
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Could not dispose module");
                }
            }
        }
    }
}
