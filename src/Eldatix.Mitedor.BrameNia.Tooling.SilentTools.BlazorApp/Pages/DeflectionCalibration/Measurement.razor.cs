/*
 * Runs one measurement step of the deflection calibration by rendering the step's instructions and
 * a semicircular load gauge fed by the tool's streaming force and load values. Subscriptions are
 * made from OnParametersSet once the tool is ready. Force samples build a baseline averaged over
 * the first 30 samples since the last parameter set. While the parent still reports not ready, a
 * force more than 10 above that baseline tells the parent through isNotReadyChanged. Load samples
 * are only stored and appear on the next render, such as the one each force sample requests.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;

public class Measurement : SubscribingComponent
{
    private const double forceIncrease = 10.0;

    /// <summary>
    /// Running mean of the absolute force over at most the first 30 samples since the last
    /// parameter set; it stays fixed after that.
    /// </summary>
    private double initialForce;

    private int counter;

    /// <summary>
    /// Set only after both streams are subscribed, so a failed attempt is retried on the next
    /// parameter set and a successful one is never repeated.
    /// </summary>
    private bool isSubscribing;

    [Parameter]
    public bool isNotReady { get; set; }

    [Parameter]
    public EventCallback<bool> isNotReadyChanged { get; set; }

    [Parameter]
    public IToolRepresentation Tool { get; set; }

    [Parameter]
    public int Step { get; set; }

    [Parameter]
    public double StepSize { get; set; }

    private double Load { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var lengthUnit = UnitHelper.GetLengthUnit(this.R);
        var stepSizeText = UnitHelper.GetUILengthString(this.StepSize, this.AppCultureProp.UICulture, 2) + " " + lengthUnit;
        // Total motion so far is the step number times the step size, e.g. step 3 with a 0.5 step
        // size shows 1.5 in the length unit.
        var accumulatedMotionText = UnitHelper.GetUILengthString(this.Step * this.StepSize, this.AppCultureProp.UICulture, 2) + " " + lengthUnit;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row scroll-container");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-7");
        builder.OpenElement(6, "section");

        builder.OpenElement(8, "h4");
        builder.AddContent(10, (string)this.R["DeflectionCalibration_MeasurementStep_Title.Text"]);
        builder.AddContent(11, " ");
        builder.AddContent(12, this.Step);
        builder.AddContent(13, "/6");
        builder.CloseElement();

        builder.AddMarkupContent(14, " ");
        builder.AddContent(15, (string)this.R["DeflectionCalibration_MeasurementStep_Text.Text", new object[] { this.Step }]);
        builder.AddMarkupContent(16, " ");

        builder.OpenElement(17, "ol");
        if (this.Step == 1)
        {
            builder.OpenElement(19, "li");
            builder.AddContent(21, (string)this.R["DeflectionCalibration_MeasurementStep_FirstListA.Text", new object[] { stepSizeText }]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "li");
            builder.AddContent(24, (string)this.R["DeflectionCalibration_MeasurementStep_ListA.Text", new object[] { stepSizeText }]);
            builder.CloseElement();
        }

        builder.OpenElement(25, "li");
        builder.AddContent(27, (string)this.R["DeflectionCalibration_MeasurementStep_ListB.Text"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, " ");
        builder.AddContent(29, (string)this.R["DeflectionCalibration_MeasurementStep_AccumulatedMotion.Text", new object[] { accumulatedMotionText }]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, " ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "col-5 h-100 align-self-center load-container");

        builder.OpenElement(34, "h6");
        builder.AddAttribute(35, "class", "text-uppercase justify-self-center align-self-end");
        builder.AddContent(37, (string)this.R["LiveView_WidgetLoad.Title"]);
        builder.CloseElement();

        builder.AddMarkupContent(38, " ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "d-grid w-100 h-100");
        builder.OpenComponent<GraphSemiCircular>(42);
        // Load is scaled by 100 for a percent gauge, so 0.42 is shown as 42.0 % against a maximum
        // of 100.
        builder.AddComponentParameter(43, "Value", this.Load * 100d);
        builder.AddComponentParameter(44, "MaxValue", 100d);
        builder.AddComponentParameter(45, "StrokeWidth", 0.3);
        builder.AddComponentParameter(46, "ValueFormat", "F1");
        builder.AddComponentParameter(47, "Unit", "%");
        builder.AddComponentParameter(48, "Color", "var(--sc-fukishia)");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void Force_OnNext(double force)
    {
        var forceNew = Math.Abs(force);

        if (this.counter < 30)
        {
            this.counter++;
            // Incremental mean that weights the old mean by the previous count and adds the new
            // sample, e.g. samples 4 then 6 give 4 and then (6 + 4·1)/2 = 5. With counter at 1 the
            // old mean gets weight zero, so averaging restarts after a reset.
            this.initialForce = ((forceNew + (this.initialForce * (this.counter - 1))) / this.counter);
        }

#pragma warning disable CRR0029
        // The sample is compared against a baseline that already includes it, and that baseline
        // still moves during the first 30 samples. isNotReady is not changed here, so the callback
        // fires for every qualifying sample until the parent passes a new value.
        if (this.isNotReady && forceNew > this.initialForce + forceIncrease)
        {
            this.InvokeAsync(() => this.isNotReadyChanged.InvokeAsync(false));
        }
#pragma warning restore CRR0029

        this.RunStateHasChanged();
    }

    private void RunStateHasChanged()
    {
        this.InvokeAsyncWithCulture(this.StateHasChanged);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Resetting the counter restarts baseline averaging each time the parent supplies
        // parameters, for example a new Step.
        this.counter = 0;

        if (!this.isSubscribing)
        {
            this.SubscribeData();
        }
    }

    private void SubscribeData()
    {
        // Subscribes only when the tool is Ready and, as an ILoadSource, exposes non-null
        // StreamingData; otherwise it logs if Information is enabled and returns with
        // isSubscribing still false.
        if (this.Tool.State != ToolRepresentationState.Ready || (this.Tool as ILoadSource)?.StreamingData is not IStreamingData streamingData)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "No streaming data for connected tool");
            }

            return;
        }

        // Subscribe to all values used with widgets, handle subscriptions

        streamingData.ForceX.Subscribe(this.Force_OnNext, this.CancelSubscriptionToken);

        streamingData.Load.Subscribe(this.Load_OnNext, this.CancelSubscriptionToken);

        this.isSubscribing = true;
    }

    private void Load_OnNext(double load)
    {
        // Only stores the value; the gauge shows it on the next render, which the next force
        // sample requests.
        this.Load = load;
    }
}
