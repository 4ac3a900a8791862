/*
 * Shows a live vibration spectrum tile. It subscribes to an FFT output of the connected tool's
 * surface-quality processing, can square values into power, smooths them with a weighted running
 * average, subtracts a recorded noise floor, can convert to dB, and pushes each frame to a
 * JavaScript graph module. The settings modal edits shadow "_editable" copies of the user
 * preferences, and only a save copies them into the live fields and persists them. OnInitialized
 * loads settings and subscribes to the recorder's accelerance and export flags; OnInitializedAsync
 * then subscribes to data before importing the JS module, so bucket information exists for the
 * first render call. Disposal removes the JS graph, releases the module and cancels the recorder
 * subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.Vibration;

public class VibrationLive : Eldatix.Mitedor.BrameNia.Blazor.Components.SubscribingComponent, IAsyncDisposable
{
	private const string ScopeAttribute = "b-ogul7465h1";

	[Inject]
	private FftRecorderService FftRecorder { get; set; }

	[Inject]
	private ISettingsManager SettingsManager { get; set; }

	[Inject]
	private IJSRuntime JS { get; set; }

	[Inject]
	private ICurrentToolService CurrentToolService { get; set; }

	[Parameter]
	public string Placement { get; set; } = "grs-1 gcs-1 gre-end gce-end";

	private Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric ModalVibrationGraphSettings;

	/// <summary>
	/// Minimum milliseconds between two frames sent to the graph; FFT_OnNext drops frames that
	/// arrive sooner, though it still collects them for averaging.
	/// </summary>
	private int VibrationFrameLimitTime = 15;
	/// <summary>
	/// Upper bound on how many recent frames fftBucketData_averageCollection keeps for the running
	/// average.
	/// </summary>
	private int RunningAverageSampleCount = 40;

	/// <summary>
	/// Read once from output 0 of the FFT processing unit in SubscribeToFFT and handed to the JS
	/// "initiate" call.
	/// </summary>
	private double[] fftBucketsInformation;

	/// <summary>
	/// Shadow values bound to the modal inputs; they reach the live fields only when the modal
	/// closes with save.
	/// </summary>
	private int VibrationFrameLimitTime_editable = 15;
	private int RunningAverageSampleCount_editable = 40;

	/// <summary>
	/// Latest raw frame (squared when PSD mode is on), not the averaged one; its length sizes the
	/// noise filter and its maximum drives displayMax.
	/// </summary>
	private double[] fftBucketData;
	/// <summary>
	/// Key passed with every JS call to identify this graph inside the module.
	/// </summary>
	private string graphName = "vibalizer";

	private GraphScale VibrationGraphScale = GraphScale.Linear;
	private int VibrationGraphScaleFactor;

	private int MinYGraphDomainValue = 0;

	private bool isFftRecordingEnabled = false;

	/*editable properties*/
	private GraphScale VibrationGraphScale_editable = GraphScale.Linear;
	private int VibrationGraphScaleFactor_editable;
	private int MinYGraphDomainValue_editable = 0;
	/*editable properties*/

	private IJSObjectReference module;
	/// <summary>
	/// Slowly decaying peak of recent frames, floored per mode; updated at the end of FFT_OnNext
	/// and reset to 0 by ResetGraphAsync.
	/// </summary>
	private double displayMax = 0;
	private DateTime displayMaxSetTime;

	/// <summary>
	/// A new GUID per instance, so the JS module finds this instance's container even when several
	/// tiles are on a page.
	/// </summary>
	private readonly string areaGraphId = "areaGraph_" + Guid.NewGuid().ToString("N");
	private ElementReference GraphContainer;

	/// <summary>
	/// Builds a ConnectionRequired wrapper holding a Tile with the graph container, a row of toggle
	/// icons, and the settings modal. The toggles flip local flags that FFT_OnNext reads on the
	/// next frame, except hold peak, noise filter and accelerance, which go through their own
	/// methods.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.ConnectionRequired>(0);
		__builder.AddComponentParameter(1, "CssClass", RuntimeHelpers.TypeCheck<string>(Placement));
		__builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(3);
			__builder2.AddComponentParameter(4, "CssClass", RuntimeHelpers.TypeCheck<string>(Placement));
			__builder2.AddComponentParameter(5, "Title", RuntimeHelpers.TypeCheck<string>((string)R["Common_Frequency"]));
			__builder2.AddComponentParameter(6, "EditEvent", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, OpenVibrationSettingsModal)));
			__builder2.AddComponentParameter(7, "InfoURL", "liveview/frequency");
			__builder2.AddAttribute(8, "ChildContent", (RenderFragment)((__builder3) => {
				__builder3.OpenElement(9, "div");
				__builder3.AddAttribute(10, "class", "w-100 h-100 position-absolute graphContainer");
				__builder3.AddAttribute(11, ScopeAttribute);
				__builder3.OpenElement(12, "div");
				// The graph container's id is areaGraphId, which InitiateRender passes to the JS
				// module so it can draw into this element.
				__builder3.AddAttribute(13, "id", areaGraphId);
				__builder3.AddAttribute(14, "class", "w-100 h-100 position-relative");
				__builder3.AddAttribute(15, ScopeAttribute);
				__builder3.CloseElement();
				__builder3.CloseElement();
				__builder3.AddMarkupContent(16, "\r\n\r\n        ");
				__builder3.OpenElement(17, "div");
				__builder3.AddAttribute(18, "class", "position-absolute d-flex");
				__builder3.AddAttribute(19, "style", "right: calc(var(--spacer) * 4.75); top: calc(var(--spacer));");
				__builder3.AddAttribute(20, ScopeAttribute);
				__builder3.OpenComponent<ToggleIcon>(21);
				__builder3.AddComponentParameter(22, "IsActive", RuntimeHelpers.TypeCheck<bool>(holdPeak));
				__builder3.AddComponentParameter(23, "Icon", "landscape");
				__builder3.AddComponentParameter(24, "Tooltip", "Hold peak");
				__builder3.AddComponentParameter(25, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { ToggleHoldPeak(); })));
				__builder3.CloseComponent();
				__builder3.AddMarkupContent(26, "\r\n\r\n            ");
				__builder3.OpenComponent<ToggleIcon>(27);
				// The linear-scale icon shows as active when dB scale is off, hence the negation.
				__builder3.AddComponentParameter(28, "IsActive", RuntimeHelpers.TypeCheck<bool>(!useDBScale));
				__builder3.AddComponentParameter(29, "Icon", "linear_scale");
				__builder3.AddComponentParameter(30, "Tooltip", "Linear / dB scale for FFT / PSD");
				__builder3.AddComponentParameter(31, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { useDBScale = !useDBScale; })));
				__builder3.CloseComponent();
				__builder3.AddMarkupContent(32, "\r\n            \r\n            ");
				__builder3.OpenComponent<ToggleIcon>(33);
				__builder3.AddComponentParameter(34, "IsActive", RuntimeHelpers.TypeCheck<bool>(useGaussianWeight));
				__builder3.AddComponentParameter(35, "Icon", "blur_on");
				__builder3.AddComponentParameter(36, "Tooltip", "Quadratic or gaussian weight distribution of moving average noise filter");
				__builder3.AddComponentParameter(37, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { useGaussianWeight = !useGaussianWeight; })));
				__builder3.CloseComponent();
				__builder3.AddMarkupContent(38, "\r\n\r\n            ");
				__builder3.OpenComponent<ToggleIcon>(39);
				__builder3.AddComponentParameter(40, "IsActive", RuntimeHelpers.TypeCheck<bool>(usePowerSpectralDensity));
				__builder3.AddComponentParameter(41, "Icon", "bolt");
				__builder3.AddComponentParameter(42, "Tooltip", "FFT / PSD");
				__builder3.AddComponentParameter(43, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { usePowerSpectralDensity = !usePowerSpectralDensity; })));
				__builder3.CloseComponent();
				__builder3.AddMarkupContent(44, "\r\n            \r\n            ");
				__builder3.OpenComponent<ToggleIcon>(45);
				// The noise-filter icon has two states: busy while the 10 second noise sample is
				// being recorded, and active once a filter is in use.
				__builder3.AddComponentParameter(46, "IsActive", RuntimeHelpers.TypeCheck<bool>(isZeroFilterActive));
				__builder3.AddComponentParameter(47, "IsBusy", RuntimeHelpers.TypeCheck<bool>(isSamplingForZero));
				__builder3.AddComponentParameter(48, "Icon", "noise_control_off");
				__builder3.AddComponentParameter(49, "Tooltip", "Noise sample filter");
				__builder3.AddComponentParameter(50, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => InvokeAsync(TriggerNoiseRecorder))));
				__builder3.CloseComponent();
				__builder3.AddMarkupContent(51, "\r\n\r\n            ");
				__builder3.OpenComponent<ToggleIcon>(52);
				// Clicking does not flip isAccelerance here; ToggleIsAccelerance sends the new
				// value through the recorder, and the subscription in OnInitialized applies it.
				__builder3.AddComponentParameter(53, "IsActive", RuntimeHelpers.TypeCheck<bool>(isAccelerance));
				__builder3.AddComponentParameter(54, "Icon", "speed");
				__builder3.AddComponentParameter(55, "Tooltip", "Accelerance");
				__builder3.AddComponentParameter(56, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { ToggleIsAccelerance(); })));
				__builder3.CloseComponent();
				__builder3.CloseElement();
			}));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(57, "\r\n\r\n    ");
			__builder2.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric>(58);
			__builder2.AddComponentParameter(59, "TextTitle", "Vibration graph settings");
			__builder2.AddComponentParameter(60, "TextButtonVerify", RuntimeHelpers.TypeCheck<string>((string)R["Button_Save"]));
			__builder2.AddComponentParameter(61, "ExitEvent", RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, ModalVibrationCloseHandler)));
			__builder2.AddComponentParameter(62, "ModalSize", RuntimeHelpers.TypeCheck<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize>(Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalSize.Small));
			__builder2.AddAttribute(63, "ChildContent", (RenderFragment)((__builder3) => {
				__builder3.OpenElement(64, "div");
				__builder3.AddAttribute(65, "class", "mb-3");
				__builder3.AddAttribute(66, ScopeAttribute);
				__builder3.AddMarkupContent(67, "<label for=\"vibrationAverageCount\" class=\"form-label\" b-ogul7465h1>Update speed limit</label>\r\n            ");
				// The min and max attributes only guide the browser input;
				// ModalVibrationCloseHandler clamps the value again on save.
				__builder3.OpenElement(68, "input");
				__builder3.AddAttribute(69, "type", "number");
				__builder3.AddAttribute(70, "min", "15");
				__builder3.AddAttribute(71, "max", "1000");
				__builder3.AddAttribute(72, "step", "1");
				__builder3.AddAttribute(73, "class", "form-control");
				__builder3.AddAttribute(74, "id", "vibrationFrameLimitor");
				__builder3.AddAttribute(75, "aria-describedby", "vibrationFrameLimitorHelp");
				__builder3.AddAttribute(76, "value", BindConverter.FormatValue(VibrationFrameLimitTime_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, __value => VibrationFrameLimitTime_editable = __value, VibrationFrameLimitTime_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.SetUpdatesAttributeName("value");
				__builder3.AddAttribute(78, ScopeAttribute);
				__builder3.CloseElement();
				__builder3.AddMarkupContent(79, "\r\n            ");
				__builder3.AddMarkupContent(80, "<div id=\"vibrationFrameLimitorHelp\" class=\"form-text\" b-ogul7465h1>Minimum time in milliseconds, between graph updates. (15-1000)</div>");
				__builder3.CloseElement();
				__builder3.AddMarkupContent(81, "\r\n\r\n        ");
				__builder3.OpenElement(82, "div");
				__builder3.AddAttribute(83, "class", "mb-3");
				__builder3.AddAttribute(84, ScopeAttribute);
				__builder3.AddMarkupContent(85, "<label for=\"averageCount\" class=\"form-label\" b-ogul7465h1>Running average sample count</label>\r\n            ");
				// The input accepts 0, but a save raises the stored value to at least 1.
				__builder3.OpenElement(86, "input");
				__builder3.AddAttribute(87, "type", "number");
				__builder3.AddAttribute(88, "min", "0");
				__builder3.AddAttribute(89, "max", "10000");
				__builder3.AddAttribute(90, "step", "1");
				__builder3.AddAttribute(91, "class", "form-control");
				__builder3.AddAttribute(92, "id", "averageCount");
				__builder3.AddAttribute(93, "aria-describedby", "averageCountHelp");
				__builder3.AddAttribute(94, "value", BindConverter.FormatValue(RunningAverageSampleCount_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, __value => RunningAverageSampleCount_editable = __value, RunningAverageSampleCount_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.SetUpdatesAttributeName("value");
				__builder3.AddAttribute(96, ScopeAttribute);
				__builder3.CloseElement();
				__builder3.AddMarkupContent(97, "\r\n            ");
				__builder3.AddMarkupContent(98, "<div id=\"averageCountHelp\" class=\"form-text\" b-ogul7465h1>(Range: 0 - 10000)</div>");
				__builder3.CloseElement();
				__builder3.AddMarkupContent(99, "\r\n\r\n        ");
				__builder3.OpenElement(100, "div");
				__builder3.AddAttribute(101, "class", "mb-3");
				__builder3.AddAttribute(102, ScopeAttribute);
				__builder3.AddMarkupContent(103, "<label for=\"minYDomain\" class=\"form-label\" b-ogul7465h1>Min. Y domain value</label>\r\n            ");
				__builder3.OpenElement(104, "input");
				__builder3.AddAttribute(105, "type", "number");
				__builder3.AddAttribute(106, "class", "form-control");
				__builder3.AddAttribute(107, "id", "minYDomain");
				__builder3.AddAttribute(108, "aria-describedby", "minYDomainHelp");
				__builder3.AddAttribute(109, "value", BindConverter.FormatValue(MinYGraphDomainValue_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, __value => MinYGraphDomainValue_editable = __value, MinYGraphDomainValue_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.SetUpdatesAttributeName("value");
				__builder3.AddAttribute(111, ScopeAttribute);
				__builder3.CloseElement();
				__builder3.AddMarkupContent(112, "\r\n            ");
				__builder3.AddMarkupContent(113, "<div id=\"minYDomainHelp\" class=\"form-text\" b-ogul7465h1>Lowest scale value for Y axis</div>");
				__builder3.CloseElement();
				__builder3.AddMarkupContent(114, "\r\n         \r\n        ");
				__builder3.OpenElement(115, "div");
				__builder3.AddAttribute(116, "class", "mb-3");
				__builder3.AddAttribute(117, ScopeAttribute);
				__builder3.AddMarkupContent(118, "<label for=\"xScaleType\" class=\"form-label\" b-ogul7465h1>X axis scale type</label>\r\n            ");
				__builder3.OpenElement(119, "div");
				__builder3.AddAttribute(120, "class", "row g-3");
				__builder3.AddAttribute(121, ScopeAttribute);
				__builder3.OpenElement(122, "div");
				__builder3.AddAttribute(123, "class", "col-sm-9");
				__builder3.AddAttribute(124, ScopeAttribute);
				__builder3.AddMarkupContent(125, "<div id=\"xScaleTypeHelp\" class=\"form-text\" b-ogul7465h1>Type</div>\r\n                    ");
				__builder3.OpenElement(126, "select");
				__builder3.AddAttribute(127, "class", "form-select");
				__builder3.AddAttribute(128, "id", "xScaleType");
				__builder3.AddAttribute(129, "aria-describedby", "xScaleTypeHelp");
				// The select binds to the string wrapper vibrationGraphScale_editable, because
				// option values are enum names.
				__builder3.AddAttribute(130, "value", BindConverter.FormatValue(vibrationGraphScale_editable, (System.Globalization.CultureInfo)null));
				__builder3.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, __value => vibrationGraphScale_editable = __value, vibrationGraphScale_editable, (System.Globalization.CultureInfo)null));
				__builder3.SetUpdatesAttributeName("value");
				__builder3.AddAttribute(132, ScopeAttribute);
				// One option per GraphScale member; its value is the member name, which the string
				// wrapper's setter parses back.
				foreach (var val in Enum.GetValues(typeof(GraphScale)))
				{
					__builder3.OpenElement(133, "option");
					__builder3.AddAttribute(134, "value", val);
					__builder3.AddAttribute(135, ScopeAttribute);
					__builder3.AddContent(136, val);
					__builder3.CloseElement();
				}
				__builder3.CloseElement();
				__builder3.CloseElement();
				__builder3.AddMarkupContent(137, "\r\n                ");
				__builder3.OpenElement(138, "div");
				__builder3.AddAttribute(139, "class", "col-sm");
				__builder3.AddAttribute(140, ScopeAttribute);
				__builder3.AddMarkupContent(141, "<div id=\"xScaleFactorHelp\" class=\"form-text\" b-ogul7465h1>Factor (1-10)</div>\r\n                    ");
				__builder3.OpenElement(142, "input");
				__builder3.AddAttribute(143, "type", "number");
				__builder3.AddAttribute(144, "step", "1");
				__builder3.AddAttribute(145, "min", "1");
				__builder3.AddAttribute(146, "max", "10");
				__builder3.AddAttribute(147, "class", "form-control");
				// The factor input is disabled while Linear is selected in the modal, not in the
				// live setting.
				__builder3.AddAttribute(148, "disabled", VibrationGraphScale_editable == GraphScale.Linear);
				__builder3.AddAttribute(149, "id", "xScaleFactor");
				__builder3.AddAttribute(150, "aria-describedby", "xScaleFactorHelp");
				__builder3.AddAttribute(151, "value", BindConverter.FormatValue(VibrationGraphScaleFactor_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.AddAttribute(152, "onchange", EventCallback.Factory.CreateBinder(this, __value => VibrationGraphScaleFactor_editable = __value, VibrationGraphScaleFactor_editable, System.Globalization.CultureInfo.InvariantCulture));
				__builder3.SetUpdatesAttributeName("value");
				__builder3.AddAttribute(153, ScopeAttribute);
				__builder3.CloseElement();
				__builder3.CloseElement();
				__builder3.CloseElement();
				__builder3.CloseElement();
				__builder3.AddMarkupContent(154, "\r\n        ");
				__builder3.OpenElement(155, "div");
				__builder3.AddAttribute(156, ScopeAttribute);
				__builder3.AddMarkupContent(157, "<div class=\"form-label\" b-ogul7465h1>FFT export on recording</div>\r\n            ");
				__builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.InputToggle>(158);
				__builder3.AddComponentParameter(159, "CssClass", "form-control");
				// This toggle changes the local flag at once, but the recorder only gets the value
				// when the modal is saved.
				__builder3.AddComponentParameter(160, "OnClick", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { isFftRecordingEnabled = !isFftRecordingEnabled; })));
				__builder3.AddComponentParameter(161, "IsActive", RuntimeHelpers.TypeCheck<bool>(isFftRecordingEnabled));
				__builder3.AddComponentParameter(162, "TextEnd", "FFT export");
				__builder3.CloseComponent();
				__builder3.CloseElement();
			}));
			// Stores the modal instance so OpenVibrationSettingsModal can call Activate on it.
			__builder2.AddComponentReferenceCapture(163, (__value) => {
				ModalVibrationGraphSettings = (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric)__value;
			});
			__builder2.CloseComponent();
		}));
		__builder.CloseComponent();
	}

	/// <summary>
	/// String view of VibrationGraphScale_editable for the select binding. A value that does not
	/// parse as a GraphScale name is ignored, and the previous scale is kept.
	/// </summary>
	private string vibrationGraphScale_editable { 
		get { return VibrationGraphScale_editable.ToString(); } 
		set { 
			if (Enum.TryParse(value, out GraphScale scale))
			{
				VibrationGraphScale_editable = scale;
			}
		}
	}

	/// <summary>
	/// Recent frames in arrival order: index 0 is oldest, since CollectFFTForAveraging appends and
	/// trims from the front.
	/// </summary>
	private List<double[]> fftBucketData_averageCollection = new List<double[]>();
	/// <summary>
	/// Per-bucket noise floor subtracted from each averaged frame; null means no filter.
	/// </summary>
	private double[] fftBucketData_zeroFilter;
	/// <summary>
	/// Frames gathered only while isSamplingForZero is set; setZeroFilter averages and then empties
	/// it.
	/// </summary>
	private List<double[]> fftBucketData_zeroFilterAverageCollection = new List<double[]>();

	private bool isAccelerance;
	private bool holdPeak = true;
	private bool usePowerSpectralDensity = true;
	private bool useGaussianWeight = false;
	private bool useDBScale = true;

	private bool isSamplingForZero = false;
	private bool isZeroFilterActive = false;
	/// <summary>
	/// Cancelled in Dispose, which ends the two recorder subscriptions made with its token in
	/// OnInitialized.
	/// </summary>
	private CancellationTokenSource cts = new CancellationTokenSource();
	/// <summary>
	/// Starts at construction time, so frames arriving within the first VibrationFrameLimitTime
	/// milliseconds are not sent.
	/// </summary>
	private DateTime lastSentDataTime = DateTime.UtcNow;

	/// <summary>
	/// Settings are loaded here, synchronously, so OnInitializedAsync already sees the saved scale
	/// and min Y value.
	/// </summary>
	protected override void OnInitialized()
	{
		base.OnInitialized();

		// The current value is read before subscribing, so InitiateGraph picks the right source
		// key even if the source emits nothing.
		isAccelerance = FftRecorder.IsAccelerance;
		// Each accelerance value becomes a deferred async reset, and Concat runs these one after
		// another, so two quick toggles never rebuild the graph at the same time.
		FftRecorder.IsAcceleranceSource
			.Select(isAcc => Observable.FromAsync(async () => { await IsAccelerance_OnNext(isAccelerance: isAcc); }))
			.Concat()
			.Subscribe(cts.Token);

		isFftRecordingEnabled = FftRecorder.IsFftRecordingEnabled;
		// The recorder can change this flag from elsewhere; the re-render is marshalled through
		// InvokeAsyncWithCulture because the callback may run off the renderer's context.
		FftRecorder.IsFftRecordingEnabledSource.Subscribe(enabled =>
		{
			this.isFftRecordingEnabled = enabled;
			this.InvokeAsyncWithCulture(() => { this.StateHasChanged(); });
		}, cts.Token);

		GetVibrationSettings();
	}

	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();

		// Subscribing first fills fftBucketsInformation, which InitiateModule's render call sends
		// to JavaScript.
		InitiateGraph();
		await InitiateModule();
		// Applies the saved min Y value only after the module exists; otherwise the call does
		// nothing.
		UpdateMinYGraphDomainValue(MinYGraphDomainValue);
	}

	/// <summary>
	/// Imports the JS module and renders only once per instance: later calls return early while
	/// module is set.
	/// </summary>
	public async Task InitiateModule()
	{
		if (module == null)
		{
			if (JS != null)
			{
				// The ticks query string makes each import URL differ, so the browser does not
				// reuse a cached copy of the script.
				this.module = await JS.InvokeAsync<IJSObjectReference>(
					"import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/Shared/LocalGraph/Vibration/VibrationLive.razor.js?v={DateTime.Now.Ticks}");

				await InitiateRender();
			}
		}
	}

	public async Task InitiateRender()
	{
		if (module != null)
		{
			try
			{
				// The graph is told whether to use its non-accelerance unit, the inverse of
				// isAccelerance.
				bool shouldFFTScaleBeInErms = !isAccelerance;
				await module.InvokeVoidAsync("initiate", graphName, areaGraphId, "0", "195", "122", fftBucketsInformation, shouldFFTScaleBeInErms, 25, 
					Enum.GetName(typeof(GraphScale), VibrationGraphScale), VibrationGraphScaleFactor);
			}
			catch (Exception)
			{
				if (Log.CheckLogLevel(LogLevel.Error))
				{
					Log.Write(LogLevel.Error, "VL Could not initiate render of FFT graph");
				}
			}
		}
	}

	/// <summary>
	/// Runs serialized through Concat from OnInitialized; the field is set before the reset so
	/// InitiateGraph picks the matching source key.
	/// </summary>
	private async Task IsAccelerance_OnNext(bool isAccelerance)
	{
		this.isAccelerance = isAccelerance;
		await ResetGraphAsync();
	}

	/// <summary>
	/// Chooses the FFT source by tool type and accelerance mode: accelerance reads the finish
	/// bandpass unit, otherwise the integrated one. If the tool is neither type or the key is
	/// missing, nothing is subscribed and the graph stays empty.
	/// </summary>
	private void InitiateGraph()
	{
		// Called before any new subscription, so a reset does not leave the previous source
		// feeding FFT_OnNext as well.
		UnsubscribeData();

		if (CurrentToolService.CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> silentTool)
		{
			string vibrationFftSourceKey = isAccelerance
				? "SurfaceQualityProcessing-xFinishBandpass"
				: "SurfaceQualityProcessing-xIntegrated2";

			if (silentTool.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(vibrationFftSourceKey, out var vibrationFft))
			{
				SubscribeToFFT(vibrationFft);
			}
		}
		else if (CurrentToolService.CurrentTool is IRDToolRepresentation<Eldatix.Mitedor.BrameNia.Tooling.Jalvono.JalvonoTool> jalvono)
		{
			string vibrationFftSourceKey = isAccelerance
				? "JalvonoSurfaceQualityProcessing-yFinishBandpass"
				: "JalvonoSurfaceQualityProcessing-yIntegrated2";

			if (jalvono.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(vibrationFftSourceKey, out var vibrationFft))
			{
				SubscribeToFFT(vibrationFft);
			}
		}

		// Frames from the previous source are dropped so the running average does not mix both
		// modes.
		fftBucketData_averageCollection.Clear();
	}

	/// <summary>
	/// Does nothing until the module is loaded; OnInitializedAsync and the save handler call it
	/// after the module may exist.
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
	/// Sends the negated value to the shared recorder source instead of setting it locally, so
	/// every subscriber, this one included, gets the change.
	/// </summary>
	private void ToggleIsAccelerance()
	{
		FftRecorder.IsAcceleranceSource.AddData(!isAccelerance);
	}

	/// <summary>
	/// Removes the JS graph, resubscribes to the source for the current mode, then creates the
	/// graph again; the peak is cleared first so the new mode's floor applies.
	/// </summary>
	private async Task ResetGraphAsync()
	{
		this.displayMax = 0;

		if (this.module != null)
		{
			try
			{
				await module.InvokeVoidAsync("DisposeFFT", graphName);
			}
			catch (Exception e)
			{
				if (Log.CheckLogLevel(LogLevel.Error))
				{
					Log.Write(LogLevel.Error, "VL Could not dispose FFT graph, as modal is being disposed. {0}", e.Message);
				}
			}
		}

		InitiateGraph();
		await InitiateRender();
	}

	/// <summary>
	/// Output 1 of the multi-processing unit supplies frames and output 0 supplies bucket
	/// information; either output is skipped if it has another type. An index error is logged
	/// rather than thrown.
	/// </summary>
	private void SubscribeToFFT(Eldatix.Mitedor.Common.Processing.IDataSource movingFFTX)
	{
		if (
				movingFFTX is Eldatix.Mitedor.Common.Processing.IMultiProcessingUnit movingFFTProcessingUnit)
		{
			try
			{
				if (movingFFTProcessingUnit.Outputs[1] is Eldatix.Mitedor.Common.Processing.ISingleDataSource<double[]> fftBucketData)
				{
					fftBucketData.Subscribe(this.FFT_OnNext, CancelSubscriptionToken);
				}

				if (movingFFTProcessingUnit.Outputs[0] is Eldatix.Mitedor.Common.Processing.ISingleDataSource<double[]> fftBucketInformation)
				{
					// Only the current Output value is taken, with no subscription, so later
					// changes to bucket information are not picked up until the next reset.
					this.fftBucketsInformation = fftBucketInformation.Output;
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
	/// For each incoming frame: square it in PSD mode, store it for averaging, and stop if the
	/// frame limit has not passed. Otherwise average, subtract noise, convert to dB if needed,
	/// send, and update displayMax.
	/// </summary>
	private void FFT_OnNext(double[] data)
	{
		if (usePowerSpectralDensity)
		{
			for (int i = 0; i < data.Length; i++)
			{
				// Squares in place, so the array stored by CollectFFTForAveraging and kept as
				// fftBucketData holds power values.
				data[i]  *= data[i];
			}
		}

		CollectFFTForAveraging(data);

		// Example: with a 15 ms limit and the last send 10 ms ago, lastSentDataTime is later than
		// now minus 15 ms, so this frame is dropped after being collected.
		if (lastSentDataTime > DateTime.UtcNow.AddMilliseconds(-VibrationFrameLimitTime))
		{
			return;
		}

		// Copies are taken so averaging and dB conversion do not change the stored frames or the
		// collection during iteration.
		double[] averagedData = data.ToArray();
		double[][] averagedCollection = fftBucketData_averageCollection.ToArray();
		// Averaging happens only in PSD mode and with at least two stored frames; otherwise the
		// current frame passes through unchanged.
		if(usePowerSpectralDensity && averagedCollection != null && averagedCollection.Count() > 1)
        {
			for (int i = 0; averagedData.Count() > i; i++)
            {
				double weightSum = 0; 
				double weightedSum = 0;

				if (useGaussianWeight)
				{
					// Bell-shaped weights centred on the middle of the window. Example: with 4
					// frames, mean 1.5 and std about 1.33, the outer frames get weight about 0.53
					// and the inner ones about 0.93.
					double mean = (averagedCollection.Length - 1) / 2.0; 
					double std = averagedCollection.Length / 3.0; 
					for (int j = 0; j < averagedCollection.Length; j++)
					{
						double x = j - mean;
						double w = Math.Exp(-0.5 * (x * x) / (std * std)); 
						weightedSum += averagedCollection[j][i] * w;
						weightSum += w;
					}
				}
				else
				{
					for (int j = 0; j < averagedCollection.Length; j++)
					{
						double index = j;
						// Weights grow with index, so newer frames dominate. Example: 4 frames
						// weigh 1, 2, 5 and 10.
						double w = index * index + 1; 
						weightedSum += averagedCollection[j][i] * w;
						weightSum += w;
					}
				}

				// The square root returns the weighted mean power to the input's amplitude scale.
				// Example: values 3 and 5 squared to 9 and 25 with weights 1 and 2 give (9+50)/3 ≈
				// 19.67, whose root is ≈ 4.43.
				averagedData[i] = (usePowerSpectralDensity) ? Math.Sqrt(weightedSum / weightSum) : weightedSum / weightSum;
			} 
		}

		// The filter applies only when its length matches the frame; a filter built before any
		// frame arrived has length 0 and is ignored. Results below zero are clamped to 0.
		if (fftBucketData_zeroFilter != null && fftBucketData_zeroFilter.Length == averagedData.Length)
		{
			double[] zeroData = fftBucketData_zeroFilter.ToArray();
			for (int i = 0; i < averagedData.Count(); i++)
			{
				var result = averagedData[i] - zeroData[i];
				averagedData[i] = (result > 0) ? result : 0;
			}
		}
		fftBucketData = data;

		if (this.module != null)
		{
			try
			{
				if (useDBScale)
				{
					for (int i = 0; i < averagedData.Length; i++)
					{
						// The added 1 maps zero to 0 dB and keeps the result non-negative.
						// Example: 9 becomes 10·log10(10) = 10.
						averagedData[i] = 10 * Math.Log10(1 + averagedData[i] + 1e-12);
					}
				}

				// The call is not awaited, so a failure inside the JS call itself does not reach
				// the catch below.
				module.InvokeVoidAsync("UpdateFFT", graphName, averagedData);
			}
			catch (Exception)
			{
				if (Log.CheckLogLevel(LogLevel.Error))
				{
					Log.Write(LogLevel.Error, "Could not send FFT data, as modal is being disposed.");
				}
				return;
			}
		}

		// The peak comes from the raw current frame, not the averaged and filtered data sent to
		// the graph.
		double max = Eldatix.Mitedor.Common.Math.Calculations.Max(fftBucketData);
		// Once the peak is more than 2 seconds old, it shrinks by a quarter on each sent frame
		// until a new frame exceeds it. Example: 200 stays unchanged until 2 s pass, then becomes
		// 150 and 112.5; a frame max of 120 then resets it to 120.
		if (DateTime.UtcNow - displayMaxSetTime > TimeSpan.FromSeconds(2))
		{
			displayMax *= 0.75;
		}

		if (max > displayMax)
		{
			displayMax = isAccelerance
				? Math.Ceiling(max)
				: max;
			displayMaxSetTime = DateTime.UtcNow;
		}

		// The floor keeps the scale from shrinking toward zero; it is 100 in accelerance mode and
		// 0.0005 otherwise.
		double minDisplayMax = isAccelerance ? 100 : .0005;
		if (displayMax < minDisplayMax)
		{
			displayMax = minDisplayMax;
		}

		InvokeAsyncWithCulture(StateHasChanged);

		// Stamped after sending, so the frame limit measures from the last frame that reached the
		// graph.
		lastSentDataTime = DateTime.UtcNow;
	}

	/// <summary>
	/// A second click while a filter is active turns it off at once. Otherwise it records frames
	/// for 10 seconds through CollectFFTForAveraging, then builds the filter, with the busy flag
	/// shown on the icon meanwhile.
	/// </summary>
	private async void TriggerNoiseRecorder()
	{
		if (isZeroFilterActive)
		{
			this.isZeroFilterActive = false;
			this.fftBucketData_zeroFilter = null;
			return;
		}

		this.isSamplingForZero = true;
		await InvokeAsyncWithCulture(() => { this.StateHasChanged(); });
		await Task.Delay(1000 * 10);
		this.setZeroFilter();
		this.isSamplingForZero = false;
		this.isZeroFilterActive = true;
		await InvokeAsyncWithCulture(() => { this.StateHasChanged(); });
	}

	/// <summary>
	/// Averages the frames recorded during noise sampling into a per-bucket floor. The filter is
	/// sized from the latest frame, and with fewer than two recorded frames it stays all zeros.
	/// </summary>
	private void setZeroFilter()
	{
		double[] averagedData = new double[this.fftBucketData?.Count() ?? 0];
		this.fftBucketData_zeroFilter = new double[averagedData.Count()];
		double[][] averagedCollection = this.fftBucketData_zeroFilterAverageCollection.ToArray();

		if (averagedCollection != null && averagedCollection.Count() > 1)
		{
			for (int i = 0; averagedData.Count() > i; i++)
			{
				double sum = 0;
				foreach (double[] collection in averagedCollection)
				{
					sum += collection[i];
				}
				// Recorded frames are squared when PSD mode is on, so the root puts the floor on
				// the same scale as the averaged output it is subtracted from.
				this.fftBucketData_zeroFilter[i] = usePowerSpectralDensity ? Math.Sqrt(sum / averagedCollection.Count()) : sum / averagedCollection.Count();
			}
		}

		// Emptied so the next noise sampling starts fresh.
		this.fftBucketData_zeroFilterAverageCollection.Clear();
	}

	/// <summary>
	/// Stores every frame, including those later dropped by the frame limit. It trims from the
	/// front until at most RunningAverageSampleCount remain.
	/// </summary>
	private void CollectFFTForAveraging(double[] data)
	{
		fftBucketData_averageCollection?.Add(data);

        // A loop rather than one removal, because a smaller saved count must shrink the list at
        // once. Example: 40 frames with a new limit of 10 lose 31 entries on the next call.
        while (fftBucketData_averageCollection?.Count() > RunningAverageSampleCount)
        {
			fftBucketData_averageCollection.RemoveAt(0);
		}

		// During noise sampling the same frames also go into the noise collection for
		// setZeroFilter.
		if (isSamplingForZero)
        {
			fftBucketData_zeroFilterAverageCollection.Add(data);
		}
	}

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
	/// Sends the new scale to the JS graph by enum name; called only from the save handler when
	/// scale or factor changed.
	/// </summary>
	private void UpdateGraphScale(GraphScale vibrationGraphScale, int vibrationGraphScaleFactor)
	{
		if (module != null)
		{
			try
			{
				module.InvokeVoidAsync("UpdateGraphScale", graphName, Enum.GetName(typeof(GraphScale), vibrationGraphScale), vibrationGraphScaleFactor);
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
	/// Copies saved preferences into the live fields; without settings the field defaults remain.
	/// </summary>
	private void GetVibrationSettings()
	{
		UserPreferences? settings = SettingsManager?.GetSettings<UserPreferences>();

		if (settings == null)
		{
			return;
		}

		VibrationFrameLimitTime = settings.VibrationGraphMinMillisecondsBetweenFrames;
		RunningAverageSampleCount = settings.VibrationGraphRunningAverageSampleCount;
		MinYGraphDomainValue = settings.VibrationGraphMinYDomainValue;
		VibrationGraphScale = settings.VibrationGraphScale;
		VibrationGraphScaleFactor = settings.VibrationGraphScaleFactor;
	}

	/// <summary>
	/// Loads the saved values into the shadow fields each time the modal opens, so edits left
	/// unsaved last time are discarded.
	/// </summary>
	private void OpenVibrationSettingsModal()
	{
		UserPreferences? settings = SettingsManager?.GetSettings<UserPreferences>();

		if (settings == null)
		{
			return;
		}

		VibrationFrameLimitTime_editable = settings.VibrationGraphMinMillisecondsBetweenFrames;
		RunningAverageSampleCount_editable = settings.VibrationGraphRunningAverageSampleCount;
		MinYGraphDomainValue_editable = settings.VibrationGraphMinYDomainValue;
		VibrationGraphScale_editable = settings.VibrationGraphScale;
		VibrationGraphScaleFactor_editable = settings.VibrationGraphScaleFactor;

		ModalVibrationGraphSettings?.Activate();
	}

	/// <summary>
	/// On save it clamps and persists the shadow values, sends the export flag to the recorder,
	/// updates the graph scale if changed, and then copies the shadow values into the live fields.
	/// The comparison must happen before the copy, or it would always find the values equal. A
	/// cancel leaves the live fields untouched.
	/// </summary>
	private void ModalVibrationCloseHandler(bool isSave)
	{
		if (isSave)
		{
			UserPreferences? settings = SettingsManager?.GetSettings<UserPreferences>();
			if (settings == null)
			{
				return;
			}

			VibrationFrameLimitTime_editable = NumberOperations.SetBetween(VibrationFrameLimitTime_editable, 15, 1000);
			// The lower bound is 1 even though the input allows 0.
			RunningAverageSampleCount_editable = NumberOperations.SetBetween(RunningAverageSampleCount_editable, 1, 10000);

			settings.VibrationGraphMinMillisecondsBetweenFrames = VibrationFrameLimitTime_editable;
			settings.VibrationGraphRunningAverageSampleCount = RunningAverageSampleCount_editable;
			settings.VibrationGraphMinYDomainValue = MinYGraphDomainValue_editable;
			settings.VibrationGraphScale = VibrationGraphScale_editable;
			settings.VibrationGraphScaleFactor = VibrationGraphScaleFactor_editable;

			SettingsManager?.SaveSettings(settings);

			FftRecorder.IsFftRecordingEnabledSource.AddData(isFftRecordingEnabled);

			if (VibrationGraphScale != VibrationGraphScale_editable || VibrationGraphScaleFactor != VibrationGraphScaleFactor_editable)
			{
				UpdateGraphScale(VibrationGraphScale_editable, VibrationGraphScaleFactor_editable);
			}

			VibrationFrameLimitTime = VibrationFrameLimitTime_editable;
			RunningAverageSampleCount = RunningAverageSampleCount_editable;
			MinYGraphDomainValue = MinYGraphDomainValue_editable;
			VibrationGraphScale = VibrationGraphScale_editable;
			VibrationGraphScaleFactor = VibrationGraphScaleFactor_editable;

			UpdateMinYGraphDomainValue(MinYGraphDomainValue);
		}
	}

	/// <summary>
	/// Removes the JS graph and releases the module. JSDisconnectedException is ignored because the
	/// browser may already be gone. Dispose runs in every path, so the subscriptions are cancelled
	/// whether or not a module was loaded.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (this.module != null)
		{
			try
			{
				await module.InvokeVoidAsync("DisposeFFT", this.graphName);

				await module.DisposeAsync();
				module = null;
			}
			catch (JSDisconnectedException)
			{
			}
			finally
			{
				Dispose();
			}
		}
		else
		{
			Dispose();
		}
	}

	/// <summary>
	/// Cancelling cts ends the subscriptions made with its token in OnInitialized.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		cts.Cancel();
		cts.Dispose();
	}
}
