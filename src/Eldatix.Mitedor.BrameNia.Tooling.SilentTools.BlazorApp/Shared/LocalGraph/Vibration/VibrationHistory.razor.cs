/*
 * Displays a live FFT or power-spectral-density graph of tool vibration as a Blazor component that
 * hands drawing to a JavaScript module. On init it loads user preferences, subscribes to a
 * processing unit's FFT output, imports the JS module and calls its initiate function with the
 * bucket information. Each incoming frame goes through FFT_OnNext: optional squaring, a weighted
 * running average, optional noise-floor subtraction and optional dB conversion, throttled by a
 * minimum interval. The accelerance flag lives in FftRecorderService; changing it resets the graph
 * and resubscribes to a different processing unit. A settings modal edits copies of the live
 * values, which are clamped, saved and applied only when the modal closes with save.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.Vibration
{
    public class VibrationHistory : SubscribingComponent, IAsyncDisposable
    {
        [Inject]
        private FftRecorderService FftRecorder { get; set; }
        [Parameter]
        public string Placement { get; set; } = "grs-1 gcs-1 gre-end gce-end";
        [Inject]
        private ISettingsManager SettingsManager { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ICurrentToolService CurrentToolService { get; set; }

        private ModalGeneric ModalVibrationGraphSettings;

        /// <summary>
        /// Live values read by the data path. The _editable fields below are bound to the settings
        /// modal and copied over these only when the modal is saved.
        /// </summary>
        int VibrationFrameLimitTime = 15;
        int RunningAverageSampleCount = 40;
        int VibrationFrameLimitTime_editable = 15;
        int RunningAverageSampleCount_editable = 40;

        /// <summary>
        /// Bucket information read once from output 0 of the subscribed processing unit and passed
        /// to the JS initiate call.
        /// </summary>
        double[] fftBucketsInformation;

        /// <summary>
        /// Key that every JS module call passes to identify this graph.
        /// </summary>
        string graphName = "histalizer";
        /// <summary>
        /// A GUID per instance keeps the element id unique, so two instances on one page do not
        /// draw into the same div.
        /// </summary>
        readonly string areaGraphId = $"areaGraph_{Guid.NewGuid():N}";

        /// <summary>
        /// Cancelled in Dispose to end the accelerance subscription made in OnInitialized.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Last frame as received (squared when PSD is on), not the averaged or filtered copy sent
        /// to the graph; used for the display maximum and to size the noise filter.
        /// </summary>
        double[] fftBucketData;
        /// <summary>
        /// Sliding window of recent frames, oldest first, capped at RunningAverageSampleCount
        /// entries.
        /// </summary>
        List<double[]> fftBucketData_averageCollection = new List<double[]>();
        /// <summary>
        /// Frames gathered only while isSamplingForZero is true; averaged into the noise filter and
        /// then cleared.
        /// </summary>
        List<double[]> fftBucketData_zeroFilterAverageCollection = new List<double[]>();

        GraphScale VibrationGraphScale;
        int VibrationGraphScaleFactor;
        int MinYGraphDomainValue;
        GraphScale VibrationGraphScale_editable;
        int VibrationGraphScaleFactor_editable;
        int MaxYGraphDomainValue_editable;

        IJSObjectReference module;
        bool usePowerSpectralDensity = true;
        bool useDBScale = true;
        /// <summary>
        /// Time of the last frame sent to the graph; frames arriving sooner than
        /// VibrationFrameLimitTime ms after it are only collected, not drawn.
        /// </summary>
        DateTime lastSentDataTime = DateTime.Now;
        double displayMax = 0;
        DateTime displayMaxSetTime;
        ElementReference GraphContainer;
        bool isAccelerance = false;
        /// <summary>
        /// Per-bucket mean of the noise samples; null while the noise filter is off.
        /// </summary>
        double[] fftBucketData_zeroFilter;
        bool holdPeak;
        bool useGaussianWeight = false;

        /// <summary>
        /// True during the 10 second noise sampling window; shown as the busy state of the noise
        /// filter toggle.
        /// </summary>
        bool isSamplingForZero;
        bool isZeroFilterActive;

        /// <summary>
        /// The sequence numbers are fixed literals so Blazor can diff the tree between renders; the
        /// option loop reuses 101 to 103 for every enum value.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConnectionRequired>(0);
            builder.AddComponentParameter(1, "CssClass", Placement);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tileBuilder =>
            {
                tileBuilder.OpenComponent<Tile>(3);
                tileBuilder.AddComponentParameter(4, "CssClass", Placement);
                tileBuilder.AddComponentParameter(5, "EditEvent", EventCallback.Factory.Create(this, OpenVibrationSettingsModal));
                tileBuilder.AddComponentParameter(6, "InfoURL", "liveview/frequency");
                tileBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(graphBuilder =>
                {
                    graphBuilder.OpenElement(8, "div");
                    graphBuilder.AddAttribute(9, "class", "w-100 h-100 position-absolute graphContainer");
                    graphBuilder.OpenElement(10, "div");
                    graphBuilder.AddAttribute(11, "id", areaGraphId);
                    graphBuilder.AddAttribute(12, "class", "w-100 h-100 position-relative");
                    graphBuilder.CloseElement();
                    graphBuilder.CloseElement();

                    graphBuilder.OpenElement(13, "div");
                    graphBuilder.AddAttribute(14, "class", "position-absolute d-flex");
                    graphBuilder.AddAttribute(15, "style", "right: calc(var(--spacer) * 4.75); top: calc(var(--spacer));");

                    graphBuilder.OpenComponent<ToggleIcon>(16);
                    // The linear-scale icon is lit when dB scale is off, so its state is the
                    // inverse of useDBScale.
                    graphBuilder.AddComponentParameter(17, "IsActive", !useDBScale);
                    graphBuilder.AddComponentParameter(18, "Icon", "linear_scale");
                    graphBuilder.AddComponentParameter(19, "Tooltip", "Linear / dB scale for FFT / PSD");
                    graphBuilder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create(this, () => { useDBScale = !useDBScale; }));
                    graphBuilder.CloseComponent();

                    graphBuilder.OpenComponent<ToggleIcon>(21);
                    graphBuilder.AddComponentParameter(22, "IsActive", useGaussianWeight);
                    graphBuilder.AddComponentParameter(23, "Icon", "blur_on");
                    graphBuilder.AddComponentParameter(24, "Tooltip", "Quadratic or gaussian weight distribution of moving average noise filter");
                    graphBuilder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, () => { useGaussianWeight = !useGaussianWeight; }));
                    graphBuilder.CloseComponent();

                    graphBuilder.OpenComponent<ToggleIcon>(26);
                    graphBuilder.AddComponentParameter(27, "IsActive", usePowerSpectralDensity);
                    graphBuilder.AddComponentParameter(28, "Icon", "bolt");
                    graphBuilder.AddComponentParameter(29, "Tooltip", "FFT / PSD");
                    graphBuilder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create(this, () => { usePowerSpectralDensity = !usePowerSpectralDensity; }));
                    graphBuilder.CloseComponent();

                    graphBuilder.OpenComponent<ToggleIcon>(31);
                    graphBuilder.AddComponentParameter(32, "IsActive", isZeroFilterActive);
                    graphBuilder.AddComponentParameter(33, "IsBusy", isSamplingForZero);
                    graphBuilder.AddComponentParameter(34, "Icon", "noise_control_off");
                    graphBuilder.AddComponentParameter(35, "Tooltip", "Noise sample filter");
                    // TriggerNoiseRecorder is async void and waits 10 seconds, so it is started
                    // through InvokeAsync.
                    graphBuilder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, () => InvokeAsync(TriggerNoiseRecorder)));
                    graphBuilder.CloseComponent();

                    graphBuilder.OpenComponent<ToggleIcon>(37);
                    graphBuilder.AddComponentParameter(38, "IsActive", isAccelerance);
                    graphBuilder.AddComponentParameter(39, "Icon", "speed");
                    graphBuilder.AddComponentParameter(40, "Tooltip", "Accelerance");
                    graphBuilder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, () => { ToggleIsAccelerance(); }));
                    graphBuilder.CloseComponent();

                    graphBuilder.CloseElement();
                }));
                tileBuilder.CloseComponent();

                // The settings modal binds to the _editable copies, so changes in the inputs do
                // not affect the running graph until ModalVibrationCloseHandler applies them on
                // save.
                tileBuilder.OpenComponent<ModalGeneric>(42);
                tileBuilder.AddComponentParameter(43, "TextTitle", "Vibration graph settings");
                tileBuilder.AddComponentParameter(44, "TextButtonVerify", (string)R["Button_Save"]);
                tileBuilder.AddComponentParameter(45, "ExitEvent", EventCallback.Factory.Create<bool>(this, ModalVibrationCloseHandler));
                tileBuilder.AddComponentParameter(46, "ModalSize", ModalSize.Large);
                tileBuilder.AddAttribute(47, "ChildContent", (RenderFragment)(settingsBuilder =>
                {
                    settingsBuilder.OpenElement(48, "div");
                    settingsBuilder.AddAttribute(49, "class", "mb-3");
                    settingsBuilder.AddMarkupContent(50, "<label for=\"vibrationAverageCount\" class=\"form-label\">Update speed limit</label>");
                    settingsBuilder.OpenElement(51, "input");
                    settingsBuilder.AddAttribute(52, "type", "number");
                    // The browser limits mirror the clamp applied on save (15 to 1000 ms).
                    settingsBuilder.AddAttribute(53, "min", "15");
                    settingsBuilder.AddAttribute(54, "max", "1000");
                    settingsBuilder.AddAttribute(55, "step", "1");
                    settingsBuilder.AddAttribute(56, "class", "form-control");
                    settingsBuilder.AddAttribute(57, "id", "vibrationFrameLimitor");
                    settingsBuilder.AddAttribute(58, "aria-describedby", "vibrationFrameLimitorHelp");
                    settingsBuilder.AddAttribute(59, "value", BindConverter.FormatValue(VibrationFrameLimitTime_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => VibrationFrameLimitTime_editable = value, VibrationFrameLimitTime_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.SetUpdatesAttributeName("value");
                    settingsBuilder.CloseElement();
                    settingsBuilder.AddMarkupContent(61, "<div id=\"vibrationFrameLimitorHelp\" class=\"form-text\">Minimum time in milliseconds, between graph updates. (15-1000)</div>");
                    settingsBuilder.CloseElement();

                    settingsBuilder.OpenElement(62, "div");
                    settingsBuilder.AddAttribute(63, "class", "mb-3");
                    settingsBuilder.AddMarkupContent(64, "<label for=\"averageCount\" class=\"form-label\">Running average sample count</label>");
                    settingsBuilder.OpenElement(65, "input");
                    settingsBuilder.AddAttribute(66, "type", "number");
                    // The input allows 0, but saving clamps the count to at least 1.
                    settingsBuilder.AddAttribute(67, "min", "0");
                    settingsBuilder.AddAttribute(68, "max", "10000");
                    settingsBuilder.AddAttribute(69, "step", "1");
                    settingsBuilder.AddAttribute(70, "class", "form-control");
                    settingsBuilder.AddAttribute(71, "id", "averageCount");
                    settingsBuilder.AddAttribute(72, "aria-describedby", "averageCountHelp");
                    settingsBuilder.AddAttribute(73, "value", BindConverter.FormatValue(RunningAverageSampleCount_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, value => RunningAverageSampleCount_editable = value, RunningAverageSampleCount_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.SetUpdatesAttributeName("value");
                    settingsBuilder.CloseElement();
                    settingsBuilder.AddMarkupContent(75, "<div id=\"averageCountHelp\" class=\"form-text\">(Range: 0 - 10000)</div>");
                    settingsBuilder.CloseElement();

                    settingsBuilder.OpenElement(76, "div");
                    settingsBuilder.AddAttribute(77, "class", "mb-3");
                    settingsBuilder.AddMarkupContent(78, "<label for=\"maxColorDomain\" class=\"form-label\">Sensitivity (Max. color domain value)</label>");
                    settingsBuilder.OpenElement(79, "input");
                    settingsBuilder.AddAttribute(80, "type", "number");
                    settingsBuilder.AddAttribute(81, "class", "form-control");
                    settingsBuilder.AddAttribute(82, "id", "maxColorDomain");
                    settingsBuilder.AddAttribute(83, "aria-describedby", "maxColorDomainHelp");
                    settingsBuilder.AddAttribute(84, "value", BindConverter.FormatValue(MaxYGraphDomainValue_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => MaxYGraphDomainValue_editable = value, MaxYGraphDomainValue_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.SetUpdatesAttributeName("value");
                    settingsBuilder.CloseElement();
                    settingsBuilder.AddMarkupContent(86, "<div id=\"maxColorDomainHelp\" class=\"form-text\">Highest scale value for color axis</div>");
                    settingsBuilder.CloseElement();

                    settingsBuilder.OpenElement(87, "div");
                    settingsBuilder.AddAttribute(88, "class", "mb-3");
                    settingsBuilder.AddMarkupContent(89, "<label for=\"xScaleType\" class=\"form-label\">X axis scale type</label>");
                    settingsBuilder.OpenElement(90, "div");
                    settingsBuilder.AddAttribute(91, "class", "row g-3");
                    settingsBuilder.OpenElement(92, "div");
                    settingsBuilder.AddAttribute(93, "class", "col-sm-9");
                    settingsBuilder.AddMarkupContent(94, "<div id=\"xScaleTypeHelp\" class=\"form-text\">Type</div>");
                    settingsBuilder.OpenElement(95, "select");
                    settingsBuilder.AddAttribute(96, "class", "form-select");
                    settingsBuilder.AddAttribute(97, "id", "xScaleType");
                    settingsBuilder.AddAttribute(98, "aria-describedby", "xScaleTypeHelp");
                    // Binds through the string property vibrationGraphScale_editable because a
                    // select element exchanges strings.
                    settingsBuilder.AddAttribute(99, "value", BindConverter.FormatValue(vibrationGraphScale_editable, null));
                    settingsBuilder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, value => vibrationGraphScale_editable = value, vibrationGraphScale_editable, null));
                    settingsBuilder.SetUpdatesAttributeName("value");
                    foreach (var scale in Enum.GetValues(typeof(GraphScale)))
                    {
                        settingsBuilder.OpenElement(101, "option");
                        settingsBuilder.AddAttribute(102, "value", scale);
                        settingsBuilder.AddContent(103, scale);
                        settingsBuilder.CloseElement();
                    }
                    settingsBuilder.CloseElement();
                    settingsBuilder.CloseElement();
                    settingsBuilder.OpenElement(104, "div");
                    settingsBuilder.AddAttribute(105, "class", "col-sm");
                    settingsBuilder.AddMarkupContent(106, "<div id=\"xScaleFactorHelp\" class=\"form-text\">Factor (1-10)</div>");
                    settingsBuilder.OpenElement(107, "input");
                    settingsBuilder.AddAttribute(108, "type", "number");
                    settingsBuilder.AddAttribute(109, "step", "1");
                    settingsBuilder.AddAttribute(110, "min", "1");
                    settingsBuilder.AddAttribute(111, "max", "10");
                    settingsBuilder.AddAttribute(112, "class", "form-control");
                    // The factor is only meaningful for non-linear scales, so the input is
                    // disabled while Linear is selected.
                    settingsBuilder.AddAttribute(113, "disabled", VibrationGraphScale_editable == GraphScale.Linear);
                    settingsBuilder.AddAttribute(114, "id", "xScaleFactor");
                    settingsBuilder.AddAttribute(115, "aria-describedby", "xScaleFactorHelp");
                    settingsBuilder.AddAttribute(116, "value", BindConverter.FormatValue(VibrationGraphScaleFactor_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => VibrationGraphScaleFactor_editable = value, VibrationGraphScaleFactor_editable, CultureInfo.InvariantCulture));
                    settingsBuilder.SetUpdatesAttributeName("value");
                    settingsBuilder.CloseElement();
                    settingsBuilder.CloseElement();
                    settingsBuilder.CloseElement();
                    settingsBuilder.CloseElement();
                }));
                // Captures the modal instance so OpenVibrationSettingsModal can call Activate on
                // it.
                tileBuilder.AddComponentReferenceCapture(118, value => ModalVibrationGraphSettings = (ModalGeneric)value);
                tileBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// String adapter for the scale select: reads the enum name, and on write keeps the
        /// previous value when the text does not parse as a GraphScale.
        /// </summary>
        private string vibrationGraphScale_editable { get => VibrationGraphScale_editable.ToString(); set { if (Enum.TryParse(value, out GraphScale x)) { VibrationGraphScale_editable = x; } } }

        /// <summary>
        /// Seeds isAccelerance from the recorder, then subscribes to its changes. Concat runs each
        /// async reset to completion before the next starts, so rapid toggles do not overlap graph
        /// resets. The token from cts ends the subscription on Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            isAccelerance = FftRecorder.IsAccelerance;
            FftRecorder.IsAcceleranceSource.Select(isAcc => Observable.FromAsync(async () =>
            {
                await IsAccelerance_OnNext(isAcc);
            })).Concat().Subscribe(cts.Token);
            // Loads saved preferences into the live fields before OnInitializedAsync starts the
            // graph.
            GetVibrationSettings();
        }

        /// <summary>
        /// Imports the JS module once; later calls return early while it is set. The Ticks query
        /// string gives each import a distinct URL.
        /// </summary>
        public async Task InitiateModule()
        {
            if (module != null)
            {
                return;
            }

            if (JS != null)
            {
                module = await JS.InvokeAsync<IJSObjectReference>("import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/Shared/LocalGraph/Vibration/VibrationHistory.razor.js?v={DateTime.Now.Ticks}");
                // Renders immediately after import, using whatever fftBucketsInformation
                // InitiateGraph has already set.
                await InitiateRender();
            }
        }

        public async Task InitiateRender()
        {
            if (module != null)
            {
                try
                {
                    // The JS side gets an Erms flag that is true only when not in accelerance
                    // mode.
                    var shouldFFTScaleBeInErms = !isAccelerance;

                    await module.InvokeVoidAsync("initiate", graphName, areaGraphId, "0", "195", "122", fftBucketsInformation, shouldFFTScaleBeInErms, 25, Enum.GetName(VibrationGraphScale), VibrationGraphScaleFactor);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "VH Could not initiate render of FFT graph");
                    }
                }
            }
            else
            {
                // Reached when the module was never imported, e.g. when JS was null in
                // InitiateModule.
                Log.Write(LogLevel.Error, "Failed to initiate Vibration History graph.");
            }
        }

        /// <summary>
        /// InitiateGraph runs before InitiateModule because InitiateModule ends in InitiateRender,
        /// which needs the bucket information read during subscription. The Y domain value is
        /// pushed last, once the module exists.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            InitiateGraph();
            await InitiateModule();
            UpdateMinYGraphDomainValue(MinYGraphDomainValue);
        }

        /// <summary>
        /// Called for each value from IsAcceleranceSource; storing the flag before the reset makes
        /// InitiateGraph pick the processing unit matching the new mode.
        /// </summary>
        private async Task IsAccelerance_OnNext(bool isAccelerance)
        {
            this.isAccelerance = isAccelerance;
            await ResetGraphAsync();
        }

        /// <summary>
        /// Re-run on every reset, so it begins with UnsubscribeData before choosing a new source.
        /// Accelerance mode uses the bandpass unit, otherwise the integrated unit; SilentToolsPlus
        /// tools use the x axis units and Jalvono tools the y axis units. If the tool is of neither
        /// type or the key is missing, nothing is subscribed and fftBucketsInformation keeps its
        /// earlier value.
        /// </summary>
        private void InitiateGraph()
        {
            UnsubscribeData();

            if (CurrentToolService.CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> tool)
            {
                var processingUnit = isAccelerance ? "SurfaceQualityProcessing-xFinishBandpass" : "SurfaceQualityProcessing-xIntegrated2";
                if (tool.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(processingUnit, out var movingFFTX))
                {
                    SubscribeToFFT(movingFFTX);
                }
            }
            else if (CurrentToolService.CurrentTool is IRDToolRepresentation<JalvonoTool> jalvonoTool)
            {
                var processingUnit = isAccelerance ? "JalvonoSurfaceQualityProcessing-yFinishBandpass" : "JalvonoSurfaceQualityProcessing-yIntegrated2";
                if (jalvonoTool.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(processingUnit, out var movingFFTX))
                {
                    SubscribeToFFT(movingFFTX);
                }
            }
            // Clears the running window so frames from the previously subscribed unit are not
            // averaged with the new ones.
            fftBucketData_averageCollection.Clear();
        }

        /// <summary>
        /// async void, so callers do not wait for the JS call; failures are only logged.
        /// </summary>
        private async void UpdateMinYGraphDomainValue(double value)
        {
            if (module != null)
            {
                try
                {
                    await module.InvokeVoidAsync("UpdateMinYGraphDomainValue", graphName, value);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Failed to update MinYGraphDomainValue.");
                    }
                }
            }
        }

        /// <summary>
        /// Does not set isAccelerance directly; it pushes the inverted recorder value into the
        /// source, and the subscription from OnInitialized updates the field and resets the graph.
        /// </summary>
        private void ToggleIsAccelerance()
        {
            var isAccelerance = FftRecorder.IsAccelerance;
            FftRecorder.IsAcceleranceSource.AddData(!isAccelerance);
        }
        /// <summary>
        /// Drops the current JS graph, resubscribes to the unit matching the mode and initiates a
        /// new render with its bucket information. displayMax starts again from 0 so a peak from
        /// the old mode's units does not carry over.
        /// </summary>
        private async Task ResetGraphAsync()
        {
            displayMax = 0;
            if (module != null)
            {
                try
                {
                    await module.InvokeVoidAsync("DisposeFFT", graphName);
                }
                catch (Exception e)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "VH Could not dispose FFT graph, as modal is being disposed. {0}", e.Message);
                    }
                }
            }
            InitiateGraph();
            await InitiateRender();
        }

        /// <summary>
        /// Output 1 of a multi-output unit is the FFT stream fed to FFT_OnNext, and output 0
        /// supplies bucket information read once through Output. Units that are not
        /// IMultiProcessingUnit are ignored, and an exception from the lookup (e.g. too few
        /// outputs) is only logged.
        /// </summary>
        private void SubscribeToFFT(IDataSource movingFFTX)
        {
            if (movingFFTX is IMultiProcessingUnit movingFFTMultiX)
            {
                try
                {
                    if (movingFFTMultiX.Outputs[1] is ISingleDataSource<double[]> fftX)
                    {
                        fftX.Subscribe(FFT_OnNext, CancelSubscriptionToken);
                    }

                    if (movingFFTMultiX.Outputs[0] is ISingleDataSource<double[]> fftBucketInfo)
                    {
                        fftBucketsInformation = fftBucketInfo.Output;
                    }
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Could not get data from FFT source");
                    }
                }

            }
        }

        /// <summary>
        /// Works as a toggle. When the filter is on, it is switched off and discarded. Otherwise
        /// isSamplingForZero is raised for 10 seconds, during which CollectFFTForAveraging also
        /// stores each frame; setZeroFilter then averages them into the filter.
        /// </summary>
        private async void TriggerNoiseRecorder()
        {
            if (isZeroFilterActive)
            {
                isZeroFilterActive = false;
                fftBucketData_zeroFilter = null;
                return;
            }
            isSamplingForZero = true;
            await InvokeAsyncWithCulture(base.StateHasChanged);
            await Task.Delay(10000);
            setZeroFilter();
            isSamplingForZero = false;
            isZeroFilterActive = true;
            await InvokeAsyncWithCulture(base.StateHasChanged);
        }

        /// <summary>
        /// Squares the incoming array in place when PSD is on, so the same squared array reference
        /// goes into the averaging collections and into fftBucketData.
        /// </summary>
        private void FFT_OnNext(double[] data)
        {
            if (usePowerSpectralDensity)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    var x = data[i];
                    var y = x * x;
                    data[i] = y;
                }
            }

            // Collection happens before the throttle check, so skipped frames still count toward
            // the running average and the noise sample.
            CollectFFTForAveraging(data);

            // With the default 15 ms limit, a frame 10 ms after the last sent one is skipped,
            // while one 20 ms after is drawn.
            if (lastSentDataTime > DateTime.Now.AddMilliseconds(-VibrationFrameLimitTime))
            {
                return;
            }
            // Works on a copy so the averaging, filtering and dB steps do not alter the array held
            // in the averaging collections.
            var fftBucketData_temp = data.ToArray();

            var fftBucketDataWindow = fftBucketData_averageCollection.ToArray();

            if (usePowerSpectralDensity)
            {
                // The window already holds the current frame, so averaging needs at least two
                // frames; with one the copy is used as is.
                if (fftBucketDataWindow != null && fftBucketDataWindow.Count() > 1)
                {
                    for (int i = 0; i < fftBucketData_temp.Count(); i++)
                    {
                        double weightedSum = 0;
                        double weightSum = 0;

                        if (useGaussianWeight)
                        {
                            // Gaussian weights are centred on the middle of the window with a
                            // standard deviation of a third of its length; for 5 frames the mean
                            // is 2, the deviation about 1.67, the middle weight 1 and each end
                            // weight about 0.49.
                            double mean = (fftBucketDataWindow.Length - 1) / 2.0;
                            double stdDev = fftBucketDataWindow.Length / 3.0;
                            for (int j = 0; j < fftBucketDataWindow.Length; j++)
                            {
                                double distance = j - mean;
                                double weight = Math.Exp(-0.5 * (distance * distance) / (stdDev * stdDev));
                                weightedSum += fftBucketDataWindow[j][i] * weight;
                                weightSum += weight;
                            }
                        }
                        else
                        {
                            // Quadratic weights
                            for (int j = 0; j < fftBucketDataWindow.Length; j++)
                            {
                                // Weights 1, 2, 5, 10, ... grow with the index, and since the
                                // newest frame is last, recent frames dominate. For squared values
                                // 4, 4, 16: (4·1 + 4·2 + 16·5) / (1 + 2 + 5) = 11.5, and the
                                // square root gives about 3.39.
                                double weight = (j * j) + 1;
                                weightedSum += fftBucketDataWindow[j][i] * weight;
                                weightSum += weight;
                            }
                        }

                        fftBucketData_temp[i] = usePowerSpectralDensity ? Math.Sqrt(weightedSum / weightSum) : weightedSum / weightSum;
                    }
                }
            }

            // The filter is applied only when its bucket count matches the frame, so a filter
            // recorded with another bucket layout is ignored.
            if (fftBucketData_zeroFilter != null && fftBucketData_zeroFilter.Length == fftBucketData_temp.Length)
            {
                double[] fftBucketData_zeroFilter_temp = fftBucketData_zeroFilter.ToArray();

                for (int i = 0; i < fftBucketData_temp.Count(); i++)
                {
                    // The filter holds squared values in PSD mode, so it is converted back by
                    // square root to match the averaged magnitude.
                    var zeroValue = usePowerSpectralDensity ? Math.Sqrt(fftBucketData_zeroFilter_temp[i]) : fftBucketData_zeroFilter_temp[i];
                    var diff = fftBucketData_temp[i] - zeroValue;
                    // Subtraction is clamped at zero; a bucket at or below the recorded noise
                    // level reads 0.
                    fftBucketData_temp[i] = diff > 0 ? diff : 0;
                }
            }

            fftBucketData = data;
            if (module != null)
            {
                try
                {
                    if (useDBScale)
                    {
                        for (int i = 0; i < fftBucketData_temp.Length; i++)
                        {
                            // Adding 1 keeps values of zero at about 0 dB rather than negative
                            // infinity; for example a value of 9 maps to 10·log10(10) = 10 dB.
                            fftBucketData_temp[i] = 10 * Math.Log10(1 + fftBucketData_temp[i] + 1e-12);
                        }
                    }
                    module.InvokeVoidAsync("UpdateFFT", graphName, fftBucketData_temp);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Could not send FFT data, as modal is being disposed.");
                    }
                    // A failed send returns before lastSentDataTime is updated, so the next frame
                    // is tried right away.
                    return;
                }
            }

            // The peak comes from the received frame, not the processed copy sent to the graph.
            var max = Calculations.Max(fftBucketData);
            if (DateTime.Now - displayMaxSetTime > TimeSpan.FromSeconds(2))
            {
                // Once 2 seconds pass without a new peak, every sent frame multiplies the
                // displayed maximum by 0.75 until a higher value resets the timer.
                displayMax *= 0.75;
            }
            if (max > displayMax)
            {
                displayMax = isAccelerance ? Math.Ceiling(max) : max;
                displayMaxSetTime = DateTime.Now;
            }

            // Floor for the displayed maximum: 100 in accelerance mode, 0.0005 otherwise.
            var mingraphDisplayMax = isAccelerance ? 100 : 0.0005;
            if (displayMax < mingraphDisplayMax) displayMax = mingraphDisplayMax;

            InvokeAsyncWithCulture(base.StateHasChanged);
            lastSentDataTime = DateTime.Now;
        }

        /// <summary>
        /// Sizes the filter from the last received frame (0 buckets if none arrived). If one or no
        /// frames were gathered, the filter stays all zeros, which subtracts nothing. The sample
        /// list is cleared so the next recording starts fresh.
        /// </summary>
        private void setZeroFilter()
        {
            int zeroFilterCount = (fftBucketData?.Count()) ?? 0;
            fftBucketData_zeroFilter = new double[zeroFilterCount];

            var fftBucketDataWindow = fftBucketData_zeroFilterAverageCollection.ToArray();
            if (fftBucketDataWindow != null && fftBucketDataWindow.Count() > 1)
            {
                for (int j = 0; j < zeroFilterCount; j++)
                {
                    double sum = 0;
                    foreach (var item in fftBucketDataWindow)
                    {
                        sum += item[j];
                    }
                    fftBucketData_zeroFilter[j] = sum / fftBucketDataWindow.Count();
                }
            }
            fftBucketData_zeroFilterAverageCollection.Clear();
        }
        /// <summary>
        /// Add appends and RemoveAt(0) drops the oldest, keeping the window in arrival order;
        /// lowering RunningAverageSampleCount trims several frames on the next call.
        /// </summary>
        private void CollectFFTForAveraging(double[] data)
        {
            fftBucketData_averageCollection?.Add(data);
            while (fftBucketData_averageCollection?.Count() > RunningAverageSampleCount)
            {
                fftBucketData_averageCollection.RemoveAt(0);
            }

            if (isSamplingForZero)
            {
                fftBucketData_zeroFilterAverageCollection.Add(data);
            }
        }

        /// <summary>
        /// Flips the local flag and forwards it to the JS graph; the call is not awaited.
        /// </summary>
        private void ToggleHoldPeak()
        {
            holdPeak = !holdPeak;
            if (module != null)
            {
                try
                {
                    module.InvokeVoidAsync("ToggleHoldPeak", graphName, holdPeak);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Could not toggle peak hold.");
                    }
                }
            }
        }
        /// <summary>
        /// Sends the scale type as its enum name together with the factor to the JS graph.
        /// </summary>
        private void UpdateGraphScale(GraphScale vibrationGraphScale, int vibrationGraphScaleFactor)
        {
            if (module != null)
            {
                try
                {
                    module.InvokeVoidAsync("UpdateGraphScale", graphName, Enum.GetName(vibrationGraphScale), vibrationGraphScaleFactor);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Could not toggle peak hold.");
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the field defaults in place when no settings manager or preferences are
        /// available.
        /// </summary>
        private void GetVibrationSettings()
        {
            UserPreferences settings = SettingsManager?.GetSettings<UserPreferences>();

            if (settings == null)
            {
                return;
            }

            VibrationFrameLimitTime = settings.VibrationHistoryGraphMinMillisecondsBetweenFrames;
            RunningAverageSampleCount = settings.VibrationHistoryGraphRunningAverageSampleCount;
            // The saved VibrationHistoryGraphMaxYDomainValue is stored as MinYGraphDomainValue and
            // later sent to the JS UpdateMinYGraphDomainValue function.
            MinYGraphDomainValue = settings.VibrationHistoryGraphMaxYDomainValue;

            VibrationGraphScale = settings.VibrationGraphScale;
            VibrationGraphScaleFactor = settings.VibrationGraphScaleFactor;
        }

        /// <summary>
        /// Refreshes the editable copies from saved settings each time, so edits abandoned in a
        /// cancelled modal do not reappear. With no settings available, the modal is not opened.
        /// </summary>
        private void OpenVibrationSettingsModal()
        {
            UserPreferences settings = SettingsManager?.GetSettings<UserPreferences>();

            if (settings == null)
            {
                return;
            }

            VibrationFrameLimitTime_editable = settings.VibrationHistoryGraphMinMillisecondsBetweenFrames;
            RunningAverageSampleCount_editable = settings.VibrationHistoryGraphRunningAverageSampleCount;
            MaxYGraphDomainValue_editable = settings.VibrationHistoryGraphMaxYDomainValue;

            VibrationGraphScale_editable = settings.VibrationGraphScale;
            VibrationGraphScaleFactor_editable = settings.VibrationGraphScaleFactor;

            ModalVibrationGraphSettings?.Activate();
        }
        /// <summary>
        /// Cancelling leaves both saved and live values unchanged. On save, values are clamped
        /// (e.g. a frame limit of 5 becomes 15 and an average count of 0 becomes 1), persisted,
        /// then copied to the live fields.
        /// </summary>
        private void ModalVibrationCloseHandler(bool isSave)
        {
            if (isSave)
            {
                UserPreferences settings = SettingsManager?.GetSettings<UserPreferences>();
                if (settings == null)
                {
                    return;
                }

                VibrationFrameLimitTime_editable = NumberOperations.SetBetween(VibrationFrameLimitTime_editable, 15, 1000);
                RunningAverageSampleCount_editable = NumberOperations.SetBetween(RunningAverageSampleCount_editable, 1, 10000);

                settings.VibrationHistoryGraphMinMillisecondsBetweenFrames = VibrationFrameLimitTime_editable;
                settings.VibrationHistoryGraphRunningAverageSampleCount = RunningAverageSampleCount_editable;
                settings.VibrationHistoryGraphMaxYDomainValue = MaxYGraphDomainValue_editable;
                settings.VibrationGraphScale = VibrationGraphScale_editable;
                settings.VibrationGraphScaleFactor = VibrationGraphScaleFactor_editable;
                SettingsManager?.SaveSettings(settings);

                // Compares against the live values before they are overwritten below, so the JS
                // scale is only updated when the type or factor changed.
                if (VibrationGraphScale != VibrationGraphScale_editable ||
                    VibrationGraphScaleFactor != VibrationGraphScaleFactor_editable)
                {
                    UpdateGraphScale(VibrationGraphScale_editable, VibrationGraphScaleFactor_editable);
                }

                VibrationFrameLimitTime = VibrationFrameLimitTime_editable;
                RunningAverageSampleCount = RunningAverageSampleCount_editable;
                MinYGraphDomainValue = MaxYGraphDomainValue_editable;
                VibrationGraphScale = VibrationGraphScale_editable;
                VibrationGraphScaleFactor = VibrationGraphScaleFactor_editable;

                UpdateMinYGraphDomainValue(MinYGraphDomainValue);
            }
        }
        /// <summary>
        /// Removes the JS graph and releases the module; any exception from these calls is ignored
        /// so disposal continues to Dispose.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (module != null)
            {
                try
                {
                    await module.InvokeVoidAsync("DisposeFFT", graphName);
                    await module.DisposeAsync();
                    module = null;
                }
                catch (Exception)
                {
                }
            }
            Dispose();
        }

        /// <summary>
        /// Cancelling cts ends the accelerance subscription created in OnInitialized, so no reset
        /// runs after the component is gone.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            cts.Cancel();
            cts.Dispose();
        }
    }
}
