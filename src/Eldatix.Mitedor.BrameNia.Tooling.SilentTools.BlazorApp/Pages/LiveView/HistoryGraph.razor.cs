/*
 * Draws a live history chart on a canvas element by calling JavaScript functions through
 * IJSRuntime. After the first render it initialises the JS graph, adds data sets and keeps the
 * integer identifiers the JS side returns for each one. Load (and, on Jalvono tools, force) sets
 * are added only when the tool has the LiveViewLoad feature; vibration and surface-finish sets are
 * always added. SubscribeData then routes each tool history stream into a JSBufferUpdateGraph that
 * appends samples to the chart under the stored identifier. Setting a different Preset after
 * initialisation rebuilds the whole JS graph with the new display ranges and subscribes again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView
{
    public class HistoryGraph : SubscribingComponent
    {
        /// <summary>
        /// Cascaded performance level that selects the frame time passed to the JS graph; a null
        /// value falls through to the slowest rate.
        /// </summary>
        [CascadingParameter(Name = nameof(GraphicsPerformance))] public PerformanceLevel? GraphicsPerformance { get; set; }

        [Inject] private ICurrentToolService CurrentToolService { get; set; } = default!;

        /// <summary>
        /// Last preset applied, kept so OnParametersSet can tell whether Preset actually changed.
        /// </summary>
        private ProcessPreset? _Preset;
        private const string GraphID = "LiveViewHistoryGraph";

        /// <summary>
        /// Identifier is returned when data set added to graph in JS.
        /// Should be unique for each graph.
        /// </summary>
        private int SurfaceFinishChartDataSetIdentifier = 0;
        private int VibrationChartDataSetIdentifier = 0;
        private int LoadChartDataSetIdentifier = 0;
        private int ForceChartDataSetIdentifier = 0;
        private int TemperatureChartDataSetIdentifier = 0;

        /// <summary>
        /// Buffers to store data samples and time to be sent to JavaScript when a 
        /// specified number of samples. JS does not support long as input. Hence, used array as output. 
        /// </summary>
        private JSBufferUpdateGraph LoadUpdateGraph = default!;
        private JSBufferUpdateGraph ForceUpdateGraph = default!;
        private JSBufferUpdateGraph SurfaceFinishUpdateGraph = default!;
        private JSBufferUpdateGraph VibrationUpdateGraph = default!;
        private JSBufferUpdateGraph TemperatureUpdateGraph = default!;


        /// <summary>
        /// Shared by every buffer created in one SubscribeData call and replaced on each call.
        /// </summary>
        private BulkTransmissionStatus? TS = default;

        /// <summary>
        /// Set only after the JS graph has been initiated on first render, so preset changes that
        /// arrive earlier do not try to rebuild a graph that does not exist yet.
        /// </summary>
        private bool isInitialized = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Every JS call finds the chart through this element id, so the canvas must be
            // rendered before OnAfterRenderAsync calls into JS.
            builder.OpenElement(0, "canvas");
            builder.AddAttribute(1, "id", GraphID);
            builder.CloseElement();
        }

        [Parameter]
        public ProcessPreset? Preset { get; set; }
        protected override void OnParametersSet()
        {
            // The first call also takes this branch, but ChangeGraphsAsync returns early until
            // initialised, so the initial preset is actually applied by OnAfterRenderAsync.
            if(Preset != _Preset)
            {
                _Preset = Preset;

                ChangeGraphs();
            }
            base.OnParametersSet();
        }

        //NOTE There is lag in google chrome when higher FPS then 30 for some reason.
        private double GetFrameTimeMilliseconds()
        {
            double FrameTimeMilliseconds = 0f;
            // Lifted comparisons against a null level are false, so null ends in the last branch
            // and yields 100 ms.
            if (GraphicsPerformance >= PerformanceLevel.High)
            {
                //instant frames, "infinite time between frames"
                FrameTimeMilliseconds = 0f;
            }
            else if (GraphicsPerformance >= PerformanceLevel.Medium)
            {
                // About 33.33 ms between frames, i.e. 30 frames per second.
                FrameTimeMilliseconds = 1000f / 30f;
            }
            else
            {
                FrameTimeMilliseconds = 1000f / 10f;
            }

            return FrameTimeMilliseconds;
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            if (firstRender)
            {
                // The Tool setter only accepts a change between null and non-null, so this
                // assignment has no effect once a tool is already held.
                this.Tool = CurrentToolService.CurrentTool;

                ProcessPreset preset = Preset!;

                // The graph must be initiated before any data set is added, because
                // AddChartDataSet refers to it by GraphID.
                await JSRuntime.InvokeVoidAsync("RealtimeLineGraph_Initiate", GraphID, 7200, GetFrameTimeMilliseconds());
                isInitialized = true;

                if (Tool?.Features?.Contains(AppFeature.LiveViewLoad) ?? false)
                {
                    // The returned identifier is what SubscribeData later hands to the load buffer
                    // so appended samples land in this data set.
                    LoadChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["LiveView_WidgetLoad.Title"].Value,
                        Color.fukishia_VAR,
                        0, preset?.LoadDisplayMaximum ?? 1);

                    if (Tool is JalvonoRepresentation)
                    {
                        // The fixed 0 to 1 range matches SubscribeData, which divides the absolute
                        // force by ForceYdivisor before appending it.
                        ForceChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                            "RealtimeLineGraph_AddChartDataSet",
                            GraphID,
                            R["ForceY"].Value,
                            Color.blu_da_bu_di_VAR,
                            0,
                            1);
                    }
                }

                VibrationChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["LiveView_VibrationBar.Text"].Value,
                        Color.orangeish_VAR,
                        preset?.VibrationLevelDisplayMinimum ?? 0.0,
                        preset?.VibrationLevelDisplayMaximum ?? 1.0);

                SurfaceFinishChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["LiveView_SurfaceRoughnessBar.Text"].Value,
                        Color.ocean_VAR,
                        preset?.SurfaceRoughnessDisplayMinimum ?? 0.0,
                        preset?.SurfaceRoughnessDisplayMaximum ?? 1.0);

                // Called only after all identifiers above are assigned, since each buffer copies
                // its identifier when constructed.
                SubscribeData();

            }
        }

        private void ChangeGraphs()
        {
            //This must all run async
            Task.Run(async () =>
            {
                // Runs the rebuild on a pool thread without awaiting it, so OnParametersSet
                // returns before the JS graph is torn down and recreated.
                await ChangeGraphsAsync();
            });
        }

        private async Task ChangeGraphsAsync()
        {
            //This just applies when a new preset is set. That should not happend until initialized
            if (!isInitialized)
            {
                return;
            }

            // Existing subscriptions are released before the JS graph is disposed, and
            // SubscribeData runs again only once the new data sets exist, so the new buffers carry
            // the new identifiers.
            UnsubscribeData();

            ProcessPreset preset = Preset!;

            // The graph is disposed and initiated again rather than updated in place; each data
            // set is then re-added with the ranges of the new preset.
            await JSRuntime.InvokeVoidAsync("RealtimeLineGraph_Dispose", GraphID);

            await JSRuntime.InvokeVoidAsync("RealtimeLineGraph_Initiate", GraphID, 7200, GetFrameTimeMilliseconds());

            if (Tool?.Features?.Contains(AppFeature.LiveViewLoad) ?? false)
            {
                LoadChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["LiveView_WidgetLoad.Title"].Value,
                        Color.fukishia_VAR,
                        0, preset?.LoadDisplayMaximum ?? 1);

                if (Tool is JalvonoRepresentation)
                {
                    ForceChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["ForceY"].Value,
                        Color.blu_da_bu_di_VAR,
                        0,
                        1);
                }
            }

            VibrationChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                        "RealtimeLineGraph_AddChartDataSet",
                        GraphID,
                        R["LiveView_VibrationBar.Text"].Value,
                        Color.orangeish_VAR,
                        preset?.VibrationLevelDisplayMinimum ?? 0.0,
                        preset?.VibrationLevelDisplayMaximum ?? 1.0);

            SurfaceFinishChartDataSetIdentifier = await JSRuntime.InvokeAsync<int>(
                    "RealtimeLineGraph_AddChartDataSet",
                    GraphID,
                    R["LiveView_SurfaceRoughnessBar.Text"].Value,
                    Color.ocean_VAR,
                    preset?.SurfaceRoughnessDisplayMinimum ?? 0.0,
                    preset?.SurfaceRoughnessDisplayMaximum ?? 1.0);

            //Subscribe new graphs
            SubscribeData();
        }

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        public override void Dispose()
        {
            base.Dispose();

            // Not awaited, so disposal does not wait for the JS side to release the chart.
            JSRuntime.InvokeVoidAsync("RealtimeLineGraph_Dispose", GraphID);
        }

        private CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        private IToolRepresentation? _Tool = null;
        private IToolRepresentation? Tool 
        { 
            get
            { 
                return _Tool; 
            } 
            set
            {
                // Only a transition between null and a tool is stored; assigning tool B while tool
                // A is held leaves A in place.
                if(_Tool == null && value != null)
                {
                    _Tool = value;
                }
                else if(_Tool != null && value == null)
                {
                    _Tool = null;
                }
            }
        }

        public void RunStateHasChanged()
        {
            InvokeAsyncWithCulture(StateHasChanged);
        }

        private double ForceYdivisor;

        private void SubscribeData()
        {
            // A fresh status object per subscription round; every buffer created below registers
            // itself in it from its constructor.
            TS = new BulkTransmissionStatus("RealtimeLineGraph_StartToDraw", JSRuntime, GraphID);

            if (Tool?.Features?.Contains(AppFeature.LiveViewLoad) ?? false)
            {
                // On both tool kinds the load history feeds this one buffer, and each sample is
                // appended unchanged.
                LoadUpdateGraph = new JSBufferUpdateGraph("RealtimeLineGraph_Append", JSRuntime, GraphID, LoadChartDataSetIdentifier, TS);

                if (Tool is SilentToolsRepresentation silentTools)
                {
                    silentTools.StreamingData?.LoadHistory?
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(LoadUpdateGraph.Value_OnNext, CancelSubscriptionToken);
                }
                else if (Tool is JalvonoRepresentation jalvono)
                {
                    // Force values are scaled by the tool's maximum load; for example with
                    // LoadMaximum 0, a ForceY sample of -2500 becomes |−2500| / 5000 = 0.5.
                    if (jalvono.Information.LoadMaximum > 0)
                    {
                        ForceYdivisor = jalvono.Information.LoadMaximum;
                    }
                    else
                    {
                        ForceYdivisor = 5000;
                    }

                    ForceUpdateGraph = new JSBufferUpdateGraph("RealtimeLineGraph_Append", JSRuntime, GraphID, ForceChartDataSetIdentifier, TS);

                    // The load buffer is subscribed before the force stream so both data sets fill
                    // in parallel from their own pool-thread callbacks.
                    jalvono.StreamingData?.LoadHistory?
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(LoadUpdateGraph.Value_OnNext, CancelSubscriptionToken);

                    var jalvonoStreamingData = (JalvonoStreamingData?)jalvono.StreamingData;
                    // An explicit cast, so a null StreamingData yields null and skips the
                    // subscription, while a non-null object of another type would throw.
                    jalvonoStreamingData?.ForceYHistory?
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(t => ForceUpdateGraph.Value_OnNext((t.Item1, Math.Abs(t.Item2) / ForceYdivisor)), CancelSubscriptionToken);
                }
            }

            // Surface finish and vibration buffers are created for every tool, but only the two
            // known tool types get subscriptions that feed them.
            SurfaceFinishUpdateGraph = new JSBufferUpdateGraph("RealtimeLineGraph_Append", JSRuntime, GraphID, SurfaceFinishChartDataSetIdentifier, TS);
            VibrationUpdateGraph = new JSBufferUpdateGraph("RealtimeLineGraph_Append", JSRuntime, GraphID, VibrationChartDataSetIdentifier, TS);

            if (Tool is SilentToolsRepresentation silentToolsRepresentation)
            {
                silentToolsRepresentation.StreamingData?.SurfaceFinishHistory?
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(SurfaceFinishUpdateGraph.Value_OnNext, CancelSubscriptionToken);

                silentToolsRepresentation.StreamingData?.VibrationHistory?
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(VibrationUpdateGraph.Value_OnNext, CancelSubscriptionToken);
            }
            else if (Tool is JalvonoRepresentation jalvonoRepresentation)
            {
                jalvonoRepresentation.StreamingData?.SurfaceFinishHistory?
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(SurfaceFinishUpdateGraph.Value_OnNext, CancelSubscriptionToken);

                jalvonoRepresentation.StreamingData?.VibrationHistory?
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(VibrationUpdateGraph.Value_OnNext, CancelSubscriptionToken);
            }
        }

        /// <summary>
        /// Enbles that the JS-function only needs to be "start drawing" when new data is sent.
        /// Prevents putting the renderer in a standby-mode, leading to black graphs.
        /// </summary>
        private class BulkTransmissionStatus
        {
            private readonly IJSRuntime JSRuntime;
            /// <summary>
            /// Keys compare by reference because JSBufferUpdateGraph does not override Equals, so
            /// each buffer instance gets its own entry.
            /// </summary>
            private Dictionary<JSBufferUpdateGraph, bool> RegisterdBuffers = new Dictionary<JSBufferUpdateGraph, bool>();
            private readonly string JavaScriptFunction = "RealtimeLineGraph_StartToDraw";
            private readonly string GraphId;

            public BulkTransmissionStatus(string javaScriptFunction, IJSRuntime jsRuntime, string graphId)
            {
                // The constructor argument replaces the field's initial value, so the function
                // name comes from the caller.
                JavaScriptFunction = javaScriptFunction;
                JSRuntime = jsRuntime;
                GraphId = graphId;
            }
            public void RegisterJSBufferUpdateGraph(JSBufferUpdateGraph jsBufferUpdateGraph)
            {
                // Dictionary.Add throws on a duplicate key; each buffer calls this once, from its
                // own constructor.
                RegisterdBuffers.Add(jsBufferUpdateGraph, false);
            }

            public bool IsFinishedTransmittingGraphData { get; set; } = false;
        }

        /// <summary>
        /// Responible for collecting data and sending to JS at a defined frequency.
        /// </summary>
        private class JSBufferUpdateGraph
        {
            private readonly string JavaScriptFunction;
            private readonly IJSRuntime JSRuntime;
            private readonly string GraphId;
            private readonly int ChartDataSetIdentifier;
            private readonly List<(long, double)> loadBuffer = new List<(long, double)>();
            private readonly BulkTransmissionStatus TS;
            private long InitiationTimeStamp = 0;
            private DateTime lastReceivedValue = DateTime.MinValue;

            public JSBufferUpdateGraph(string javaScriptFunction, IJSRuntime jsRuntime, string graphId, int chartDataSetIdentifier, BulkTransmissionStatus TS)
            {
                JavaScriptFunction = javaScriptFunction;
                JSRuntime = jsRuntime;
                GraphId = graphId;
                ChartDataSetIdentifier = chartDataSetIdentifier;
                this.TS = TS;
                this.TS.RegisterJSBufferUpdateGraph(this);
                // Milliseconds since the Unix epoch at construction; samples timestamped at or
                // before this moment count as history.
                InitiationTimeStamp = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
            }

            public void Value_OnNext((long Time, double load) load)
            {
                DateTime currentReceivedValue = DateTime.UtcNow;

                loadBuffer.Add(load);

                // A sample newer than construction sends the whole buffer at once, including any
                // history still waiting; older samples are held back. For example, with
                // InitiationTimeStamp 1,000,000, a sample at 999,000 is buffered while one at
                // 1,000,500 flushes everything.
                if (load.Time > InitiationTimeStamp)
                {
                   SendAsBuffer();
                }
                else if (loadBuffer.Count > 1024 - 1)
                {
                    // History is sent in batches: the buffer flushes when its count reaches 1024.
                    SendAsBuffer();
                }

                lastReceivedValue = currentReceivedValue;
            }

            private void SendAsBuffer()
            {
                // The tuple list is split into two parallel arrays, so index i in both arrays
                // describes the same sample.
                var timestampsBuffer = loadBuffer.Select(load => load.Item1).ToArray();
                var instantaneousValuesBuffer = loadBuffer.Select(load => load.Item2).ToArray();

                // Not awaited; the call returns as soon as the interop message is started.
                JSRuntime.InvokeVoidAsync(
                    JavaScriptFunction,
                    GraphId,
                    ChartDataSetIdentifier,
                    timestampsBuffer,
                    instantaneousValuesBuffer);

                // Safe to clear right away because ToArray copied the samples into the arrays
                // passed to JS.
                loadBuffer.Clear();
            }

        }
    }
}
