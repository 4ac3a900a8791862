/*
 * Guides one loaded step of a force calibration by showing the weight to hang for the current Step
 * and a live load gauge. It subscribes once to the tool's load stream. For each sample it updates
 * the gauge and, for the first 30 samples after each parameter set, keeps a running mean as the
 * initial load. From then on it tells the parent through isNotReadyChanged that the step is ready.
 * StepForceInputs and Tool must be set before initialization, because OnInitialized reads both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;

///<inheritdoc />
public class ForceMeasurement : SubscribingComponent
{
    /// <summary>
    /// Count of load steps taken from StepForceInputs in OnInitialized; shown as the denominator of
    /// the heading.
    /// </summary>
    private int totalSteps = 0;
    private const double forceDifference = 20;
    /// <summary>
    /// Set in OnInitialized to forceDifference divided by the tool's maximum load, for example 20 /
    /// 7000 ≈ 0.00286 when LoadMaximum is 0.
    /// </summary>
    private double loadDifference=0;
    /// <summary>
    /// Running mean of the first 30 samples since the last parameter set.
    /// </summary>
    private double initialLoad=0;

    /// <summary>
    /// Two-way bound with isNotReadyChanged; this component only ever reports false.
    /// </summary>
    [Parameter]
    public bool isNotReady { get; set; }

    [Parameter]
    public EventCallback<bool> isNotReadyChanged { get; set; }

    /// <summary>
    /// Gets or sets the axis-name for the calibration.
    /// </summary>
    [Parameter]
    public string? Axis
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the connected tool for the current calibration step.
    /// </summary>
    [Parameter]
    public SilentToolsRepresentation? Tool
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the current value the wizard is set to.
    /// </summary>
    [Parameter]
    public int Step { get; set; }

    /// <summary>
    /// Gets or sets the current step list of load point measurements.
    /// </summary>
    [Parameter]
    public List<double> StepForceInputs { get; set; } = null!;



    private double Load { get; set; }

    /// <summary>
    /// Number of samples folded into initialLoad; OnParametersSet resets it to 0, so averaging
    /// restarts for each step.
    /// </summary>
    private int counter = 0;

    /// <summary>
    /// Prevents a new subscription each time parameters are set.
    /// </summary>
    private bool isSubscribing = false;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row scroll-container");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-7");
        builder.OpenElement(4, "section");
        builder.OpenElement(5, "h4");
        builder.AddContent(6, (string)R["DeflectionCalibration_MeasurementStep_Title.Text"]);
        builder.AddContent(7, " ");
        builder.AddContent(8, Axis);
        builder.AddContent(9, " (");
        // Step is shown as it is, and StepForceInputs[Step] below uses the same value, so Step
        // must be a valid index.
        builder.AddContent(10, Step);
        builder.AddContent(11, "/");
        builder.AddContent(12, totalSteps);
        builder.AddContent(13, ")");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n            Heng på ");
        // The step's force is divided by 9.81 and rounded to a whole number for the weight to
        // hang, for example 98.1 gives 10.
        builder.AddContent(15, Math.Round(StepForceInputs[Step] / 9.81, 0));
        builder.AddMarkupContent(16, " kg lodd.\r\n\r\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-5 align-self-center");
        builder.OpenElement(20, "h6");
        builder.AddAttribute(21, "class", "text-uppercase");
        builder.AddContent(22, (string)R["LiveView_WidgetLoad.Title"]);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n            ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-grid w-100 h-100");
        builder.OpenComponent<GraphSemiCircular>(26);
        // Load is read as a fraction of full scale and drawn on a 0–100 gauge, for example 0.25
        // shows as 25 %.
        builder.AddComponentParameter(27, "Value", Load * 100);
        builder.AddComponentParameter(28, "MaxValue", 100.0);
        builder.AddComponentParameter(29, "StrokeWidth", 0.3);
        builder.AddComponentParameter(30, "ValueFormat", "F0");
        builder.AddComponentParameter(31, "Unit", "%");
        builder.AddComponentParameter(32, "Color", "var(--sc-fukishia)");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(33, "\r\nLoad: ");
        // The raw load and the initial mean are also printed below the layout.
        builder.AddContent(34, Load);
        builder.AddMarkupContent(35, " <br>\r\ninitial: ");
        builder.AddContent(36, initialLoad);
        builder.AddMarkupContent(37, " <br>");
    }

    private void Load_OnNext(double load)
    {
        Load = load;
        // Incremental mean over the first 30 samples: samples 2 then 4 give 2, then (4 + 2·1) / 2
        // = 3. After a reset the first sample replaces the old mean, since the old value is
        // weighted by 0.
        if (counter < 30)
        {
            counter++;
            initialLoad = (load + (initialLoad * (counter - 1))) / counter;
        }
        else
        {
            // From the 31st sample on, readiness is reported on every sample while isNotReady
            // stays true; the call is dispatched and not awaited.
            if (isNotReady)
                _ = InvokeAsync(() => { return isNotReadyChanged.InvokeAsync(false); });
        }
        
        RunStateHasChanged();
    }

    private void RunStateHasChanged()
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // StepForceInputs must already be assigned at this point, or this line throws.
        totalSteps = StepForceInputs.Count;

        // A LoadMaximum of 0 falls back to 7000.
        double maxPower = this.Tool.Information.LoadMaximum == 0 ? 7000.0 : this.Tool.Information.LoadMaximum;
        loadDifference = forceDifference / maxPower;
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Restarts the initial-load averaging whenever the parent changes parameters, such as a
        // new Step.
        counter = 0;
        if (!isSubscribing)
        {
            SubscribeData();
        }
    }

    private void SubscribeData()
    {
        // Without streaming data, an error is logged and isSubscribing stays false, so the next
        // parameter set tries again.
        if (this.Tool!.StreamingData == null)
        {
            Log.Write(LogLevel.Error, "No streaming data for connected tool");
            return;
        }

        this.Tool.StreamingData.Load.Subscribe(Load_OnNext, this.CancelSubscriptionToken);

        isSubscribing = true;

    }
}
