/*
 * Shows the touch-workpiece step of the deflection calibration, with instructions and a contact
 * indicator whose CSS class and localized text follow the tool's streaming ForceX value. Each
 * force sample goes through a hysteresis check: contact is detected above 10 and lost again below
 * 8. Each change flips the local isNotReady, updates the indicator and reports the new value
 * through isNotReadyChanged. Subscription happens in OnParametersSet whenever the Tool reference
 * changes.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.Common.Communication;

public class TouchWorkpiece : SubscribingComponent
{
    /// <summary>
    /// Localization key shown under the indicator; it changes together with touchStatus, and both
    /// start in the no-contact state.
    /// </summary>
    private string touchStatusKey = "DeflectionCalibration_TouchWorkpieceStep_NoContactDetected.Text";

    private string touchStatus = "status-default";

    private IToolRepresentation _tool;
    /// <summary>
    /// Contact threshold on the absolute force; release needs the force below TargetForce minus
    /// ForceHysteresis, i.e. 8, so values between 8 and 10 keep the current state.
    /// </summary>
    private const double TargetForce = 10.0;
    private const double ForceHysteresis = 2.0;

    [Parameter]
    public bool isInitial { get; set; }

    [Parameter]
    public bool isNotReady { get; set; }

    [Parameter]
    public EventCallback<bool> isNotReadyChanged { get; set; }

    [Parameter]
    public IToolRepresentation Tool { get; set; }

    private double ForceX { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row scroll-container");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-8");
        builder.OpenElement(6, "section");

        builder.OpenElement(8, "h4");
        builder.AddContent(10, (string)this.R["DeflectionCalibration_TouchWorkpieceStep_Title.Text"]);
        builder.CloseElement();

        // isInitial only selects the introductory text.
        if (this.isInitial)
        {
            builder.AddContent(11, (string)this.R["DeflectionCalibration_InitialTouchWorkpieceStep_Text.Text"]);
        }
        else
        {
            builder.AddContent(12, (string)this.R["DeflectionCalibration_UpdateTouchWorkpieceStep_Text.Text"]);
        }

        builder.OpenElement(13, "ol");
        builder.OpenElement(15, "li");
        builder.AddContent(17, (string)this.R["DeflectionCalibration_TouchWorkpieceStep_ListA.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(18, " ");
        builder.OpenElement(19, "li");
        builder.AddContent(21, (string)this.R["DeflectionCalibration_TouchWorkpieceStep_ListB.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "li");
        builder.AddContent(25, (string)this.R["DeflectionCalibration_TouchWorkpieceStep_ListC.Text"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, " ");
        builder.AddContent(27, (string)this.R["DeflectionCalibration_TouchWorkpieceStep_Recommendation.Text"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, " ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-4 align-self-center");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "container-process-summary");

        builder.OpenElement(35, "div");
        // touchStatus is appended to the base class, giving e.g. "connection-indicator
        // status-success" once contact is seen.
        builder.AddAttribute(36, "class", "connection-indicator " + this.touchStatus);
        builder.CloseElement();

        builder.AddMarkupContent(38, " ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "container-process-description d-grid place-items-center");
        builder.OpenElement(42, "h4");
        builder.AddContent(44, (string)this.R[this.touchStatusKey]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void ForceX_OnNext(double forceX)
    {
        this.ForceX = forceX;
        var forceXAbs = Math.Abs(forceX);

        // Example: while not ready, 9 leaves the state unchanged and 11 detects contact; after
        // that 9 keeps contact and 7.5 drops it. Setting isNotReady locally makes the callback
        // fire once per transition rather than for every sample.
        if (this.isNotReady && forceXAbs > TargetForce)
        {
            this.touchStatusKey = "DeflectionCalibration_TouchWorkpieceStep_ContactDetected.Text";
            this.touchStatus = "status-success";
            this.isNotReady = false;
            this.InvokeAsync(() => this.isNotReadyChanged.InvokeAsync(this.isNotReady));
        }
        else if (!this.isNotReady && forceXAbs < TargetForce - ForceHysteresis)
        {
            this.touchStatusKey = "DeflectionCalibration_TouchWorkpieceStep_NoContactDetected.Text";
            this.touchStatus = "status-default";
            this.isNotReady = true;
            this.InvokeAsync(() => this.isNotReadyChanged.InvokeAsync(this.isNotReady));
        }

        this.RunStateHasChanged();
    }

    private void RunStateHasChanged()
    {
        this.InvokeAsyncWithCulture(this.StateHasChanged);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ = this.isNotReady;
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // _tool starts null, so the first non-null Tool subscribes, a null Tool never does, and
        // the same reference is not subscribed twice. _tool is updated before subscribing, so an
        // attempt without streaming data is not retried until a different Tool is passed.
        if (this._tool != this.Tool)
        {
            this._tool = this.Tool;
            this.SubscribeData();
        }
    }

    private void SubscribeData()
    {
        var streamingData = (this.Tool as ILoadSource)?.StreamingData;

        // A ready tool without streaming data is logged, and a tool that is not ready and has none
        // returns silently; a tool with streaming data is subscribed whatever its State.
        if (this.Tool.State == ToolRepresentationState.Ready && streamingData == null)
        {
            Log.Write(LogLevel.Information, "No streaming data for connected tool");
            return;
        }

        if (streamingData == null)
        {
            return;
        }

        //subscribe to value(s) used in this modal

        streamingData.ForceX.Subscribe(this.ForceX_OnNext, this.CancelSubscriptionToken);
    }
}
