/*
 * Shows the no-load step of a force calibration for one axis, with instructions that differ
 * between the first no-load step and a later update. It also shows a static illustration and the
 * live load read from the tool's load stream. Each parameter set subscribes to that stream, and
 * every sample stores the load and requests a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;

///<inheritdoc />
public class ForceNoLoad : SubscribingComponent
{
    /// <summary>
    /// Gets or sets if the current step is It Is initial step.
    /// </summary>
    [Parameter]
    public bool isInitial { get; set; }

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
    /// Latest load sample, 0 until the first one arrives or when the tool has no streaming data.
    /// </summary>
    private double Load { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row scroll-container");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-8");
        builder.OpenElement(4, "section");
        builder.OpenElement(5, "h4");
        builder.AddContent(6, (string)R["DeflectionCalibration_NoLoadStep_Title.Text"]);
        builder.CloseElement();

        // isInitial chooses the initial or the update instruction text; both branches first show
        // Axis in its own div and use separate sequence numbers.
        if (isInitial)
        {
            builder.OpenElement(7, "div");
            builder.AddContent(8, Axis);
            builder.CloseElement();
            builder.AddContent(9, (string)R["DeflectionCalibration_InitialNoLoadStep_Text.Text"]);
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddContent(11, Axis);
            builder.CloseElement();
            builder.AddContent(12, (string)R["DeflectionCalibration_UpdateNoLoadStep_Text.Text"]);
        }

        builder.OpenElement(13, "ol");
        builder.OpenElement(14, "li");
        builder.AddContent(15, (string)R["DeflectionCalibration_NoLoadStep_ListA.Text"]);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n                ");
        builder.OpenElement(17, "li");
        builder.AddContent(18, (string)R["DeflectionCalibration_NoLoadStep_ListB.Text"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n       ");
        // Static figure markup followed by the "Load: " label that precedes the live value.
        builder.AddMarkupContent(20, "<figure class=\"figure col-4 align-self-center\"><img class=\"figure-img img-fluid\" src=\"_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/images/DeflectionCalibration/NoLoadOutOfComponent.png\" alt></figure>\r\n    Load: ");
        builder.AddContent(21, Load);
        // Closes the outer row div opened at the start, so the figure and the load value sit
        // inside the row.
        builder.CloseElement();
    }

    /// <summary>
    /// Stream callback: stores the value and queues a re-render through InvokeAsyncWithCulture.
    /// </summary>
    private void Load_OnNext(double load)
    {
        Load = load;
        RunStateHasChanged();
    }

    private void RunStateHasChanged()
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Subscribes on every parameter set; each subscription is tied to CancelSubscriptionToken.
        SubscribeData();
    }

    private void SubscribeData()
    {
        // Tool is assumed non-null; without streaming data nothing is subscribed, and Load stays
        // at 0.
        if (this.Tool!.StreamingData == null)
            return;


        this.Tool.StreamingData.Load.Subscribe(Load_OnNext, this.CancelSubscriptionToken);
    }
}
