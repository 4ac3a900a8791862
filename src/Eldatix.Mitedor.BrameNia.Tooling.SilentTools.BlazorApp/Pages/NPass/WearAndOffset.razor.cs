/*
 * Lays out one pass screen as six tiles: the workflow and cut-side toggles, the wear offset to
 * apply, the calculated target diameter, the measured-diameter input with restart and next
 * buttons, the setup viewer, and the pass history. All state is read from and written to the
 * cascaded NPassData. The toggles flip Setup flags and then call CutsideOrWorkflowHasChanged. The
 * input field sends new values to UpdateMeasuredDiameter, and Next only calls TriggerNextPass once
 * a nonzero measurement is stored. InvalidValueWarningText carries the validation message from
 * TriggerNext back to the input field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass;

public class NPass_Pass_WearAndOffset : ComponentBase
{
    [CascadingParameter] public NPassData? NPassData { get; set; }

    /// <summary>
    /// Passed to the input field as InvalidInputString. It starts null, is set to the validation
    /// message when Next is pressed with a zero measurement, and is reset to empty on the next
    /// value change.
    /// </summary>
    private string? InvalidValueWarningText;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each tile's content is a separate RenderFragment with its own sequence numbers, so the
        // child builders can restart at 0 without clashing with the numbers used here.
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", "place-npass-pass-thispass-wearAndOffset-calculated-target-options");
        builder.AddComponentParameter(2, "InfoURL", "npass/pass_mode");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildOptionsContent);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<Tile>(5);
        builder.AddComponentParameter(6, "CssClass", "place-npass-pass-thispass-wearAndOffset-calculated-target-wear");
        builder.AddComponentParameter(7, "InfoURL", "npass/pass_mode");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildWearContent);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n\n");

        builder.OpenComponent<Tile>(10);
        builder.AddComponentParameter(11, "CssClass", "place-npass-pass-thispass-wearAndOffset-calculated-target-diameter");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildTargetDiameterContent);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n\n");

        builder.OpenComponent<Tile>(14);
        builder.AddComponentParameter(15, "CssClass", "place-npass-pass-thispass-wearAndOffset-measured-diameter bg-dark");
        builder.AddComponentParameter(16, "InfoURL", "npass/pass");
        // With CurrentPassNumber 2 and NumberOfPasses 5, the title reads as the Pass text followed
        // by "2 / 5".
        builder.AddComponentParameter(17, "Title", $"{NPassData.Settings.Strings.Pass} {NPassData.CurrentPassNumber} / {NPassData.NumberOfPasses}");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)BuildMeasuredDiameterContent);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n\n");

        builder.OpenComponent<Tile>(20);
        builder.AddComponentParameter(21, "CssClass", "place-npass-pass-setup");
        builder.AddComponentParameter(22, "Title", NPassData.Settings.Strings.SetupInformation);
        // The lambda adapts the static generic helper to the RenderFragment delegate so any
        // parameterless component can fill the tile.
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => BuildCenteredComponent<NPass_SetupViewer>(content)));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n\n");

        builder.OpenComponent<Tile>(25);
        builder.AddComponentParameter(26, "CssClass", "place-npass-pass-history");
        builder.AddComponentParameter(27, "Title", NPassData.Settings.Strings.PassHistory);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => BuildCenteredComponent<NPass_HistoryTable>(content)));
        builder.CloseComponent();
    }

    private void BuildOptionsContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-100 d-grid align-content-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "toggleContainer small text-muted");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "justify-self-end");
        builder.AddContent(6, NPassData.Settings.Strings.Workflow_Diametrical);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");

        // The toggle is active when the radial workflow is selected, so the diametrical label sits
        // on its off side and the radial label on its on side.
        builder.OpenComponent<InputToggle>(8);
        builder.AddComponentParameter(9, "IsActive", NPassData.Setup.IsRadialWorkflowSelected);
        builder.AddComponentParameter(10, "ColorOff", Color.sc_DarkGray_HEX);
        builder.AddComponentParameter(11, "ColorOn", Color.sc_LightGray_HEX);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, ToggleIsRadialWorkflowSelected));
        builder.CloseComponent();
        builder.AddMarkupContent(13, " ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "justify-self-start");
        builder.AddContent(16, NPassData.Settings.Strings.Workflow_Radial);
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "justify-self-end");
        // CutSide is a format string whose {0} receives the sign. The toggle is active for the
        // negative cut side, so "+" labels the off position.
        builder.AddContent(20, string.Format(NPassData.Settings.Strings.CutSide, "+"));
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");

        builder.OpenComponent<InputToggle>(22);
        // Clicking flips the flag through ToggleIsNegativeCutsideSelected instead of the toggle
        // holding its own state.
        builder.AddComponentParameter(23, "IsActive", NPassData.Setup.IsNegativeCutsideSelected);
        builder.AddComponentParameter(24, "ColorOff", Color.sc_DarkGray_HEX);
        builder.AddComponentParameter(25, "ColorOn", Color.sc_LightGray_HEX);
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create(this, ToggleIsNegativeCutsideSelected));
        builder.CloseComponent();
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "justify-self-start");
        builder.AddContent(30, string.Format(NPassData.Settings.Strings.CutSide, "-"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildWearContent(RenderTreeBuilder builder)
    {
        // Flips the sign for the negative cut side and halves the value for the radial workflow,
        // since a radius is half a diameter. For example, 0.2 with negative cut side and radial
        // gives 0.2 × -1 × 0.5 = -0.1.
        double wearOffset = NPassData.CurrentPass.WearOffsetPassThis
            * (NPassData.Setup.IsNegativeCutsideSelected ? -1 : 1)
            * (NPassData.Setup.IsRadialWorkflowSelected ? 0.5 : 1d);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-100 d-grid align-content-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "container p-0 h-100 d-grid align-content-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row align-items-center");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col d-grid justify-content-center");

        builder.OpenElement(8, "label");
        // The label's for matches the h1 id below, which ties the caption to the displayed value.
        builder.AddAttribute(9, "for", "NPassData.currentPass.ToolDiameterPassThis");
        builder.AddAttribute(10, "class", "col-form-label");
        builder.AddContent(11, NPassData.Setup.IsRadialWorkflowSelected
            ? NPassData.Settings.Strings.RadialWearOffsetForPass
            : NPassData.Settings.Strings.DiametricalWearOffsetForPass);
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");

        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "id", "NPassData.currentPass.ToolDiameterPassThis");
        builder.AddAttribute(15, "class", "lh-1");
        // Rounding follows Setup.RoundToDigitsStringFormater, so the shown digits change with the
        // setup.
        builder.AddContent(16, wearOffset.ToString(NPassData.Setup.RoundToDigitsStringFormater));
        builder.AddContent(17, " ");
        builder.OpenElement(18, "small");
        builder.AddContent(19, NPassData.Settings.Units.UnitString);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");

        builder.OpenElement(21, "small");
        builder.AddAttribute(22, "class", "text-muted small lh-1");
        // ForPass receives the current pass number as {0} and the total number of passes as {1}.
        builder.AddContent(23, string.Format(NPassData.Settings.Strings.ForPass, NPassData.CurrentPassNumber, NPassData.NumberOfPasses));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildTargetDiameterContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container text-muted p-0 h-100 d-grid align-content-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row align-items-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col d-grid justify-content-center");

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "for", "NPassData.currentPass.ToolDiameterPassThis");
        builder.AddAttribute(8, "class", "col-form-label");
        builder.AddContent(9, NPassData.Settings.Strings.Diameter_Target_Calculated);
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");

        builder.OpenElement(11, "h1");
        builder.AddAttribute(12, "id", "NPassData.currentPass.ToolDiameterPassThis");
        builder.AddAttribute(13, "class", "lh-1");
        // Shows the stored target diameter for this pass, using the same rounding format as the
        // wear value.
        builder.AddContent(14, NPassData.CurrentPass.ToolDiameterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
        builder.AddContent(15, " ");
        builder.OpenElement(16, "small");
        builder.AddContent(17, NPassData.Settings.Units.UnitString);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildMeasuredDiameterContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container p-0 h-100 d-grid align-content-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row align-items-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col d-grid justify-content-center");

        // The input field is seeded with the stored measurement. It reports parsed values through
        // OnValueChange, gets the current warning text, and gets a separate message for text that
        // cannot be parsed.
        builder.OpenComponent<NPass_InputField>(6);
        builder.AddComponentParameter(7, "Name", NPassData.Settings.Strings.Diameter_Measured);
        builder.AddComponentParameter(8, "CssClassInputGroup", "NPass_innput_width");
        builder.AddComponentParameter(9, "UnitDescription", NPassData.Settings.Units.UnitString);
        builder.AddComponentParameter(10, "CssClassInputGroupText", "bg-overrideto-lightdark");
        builder.AddComponentParameter(11, "InputValue", NPassData.CurrentPass.MeasuredDiameterAfterPassThis);
        builder.AddComponentParameter(12, "IsAutoFocus", true);
        builder.AddComponentParameter(13, "InvalidInputString", InvalidValueWarningText);
        builder.AddComponentParameter(14, "OnValueChange", EventCallback.Factory.Create<double>(this, TriggerMeasuredDiameterUpdateEvent));
        builder.AddComponentParameter(15, "ParseErrorMessage", NPassData.Settings.Strings.InputValidaton_NotValidInput);
        builder.CloseComponent();
        builder.AddMarkupContent(16, " ");

        builder.OpenElement(17, "small");
        builder.AddAttribute(18, "class", "text-muted small mt-1");
        builder.AddContent(19, NPassData.Settings.Strings.MeasureDiameterAfterCut);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "text-end");
        builder.OpenComponent<NPass_RestartButton>(23);
        builder.CloseComponent();
        builder.AddMarkupContent(24, " ");
        // TriggerNext takes no arguments, so the factory discards the MouseEventArgs. Because the
        // callback targets this component, it re-renders afterwards and any new warning reaches
        // the input field.
        builder.OpenComponent<Button>(25);
        builder.AddComponentParameter(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerNext));
        builder.AddComponentParameter(27, "class", "ms-2");
        builder.AddComponentParameter(28, "Icon", "navigate_next");
        builder.AddComponentParameter(29, "Color", ButtonColor.Primary);
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(0, NPassData.Settings.Strings.Next)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it uses no instance state. It centers a component of the given type in a
    /// scrollable grid and passes it no parameters.
    /// </summary>
    private static void BuildCenteredComponent<TComponent>(RenderTreeBuilder builder) where TComponent : IComponent
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container overflow-auto p-0 h-100 d-grid align-content-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row align-items-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col d-grid justify-content-center");
        builder.OpenComponent<TComponent>(6);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The flag is flipped before the notification so that CutsideOrWorkflowHasChanged sees the new
    /// workflow.
    /// </summary>
    private void ToggleIsRadialWorkflowSelected()
    {
        NPassData.Setup.IsRadialWorkflowSelected = !NPassData.Setup.IsRadialWorkflowSelected;
        NPassData.CutsideOrWorkflowHasChanged();
    }

    private void ToggleIsNegativeCutsideSelected()
    {
        // Same order as the workflow toggle: update the cut side first, then notify NPassData.
        NPassData.Setup.IsNegativeCutsideSelected = !NPassData.Setup.IsNegativeCutsideSelected;
        NPassData.CutsideOrWorkflowHasChanged();
    }

    private void TriggerMeasuredDiameterUpdateEvent(double inputValue)
    {
        // Skipping equal values avoids rerunning UpdateMeasuredDiameter when the field reports the
        // value it already holds.
        if (NPassData.CurrentPass.MeasuredDiameterAfterPassThis != inputValue)
        {
            NPassData.UpdateMeasuredDiameter(inputValue);
        }

        // The warning is cleared on every reported value, including 0. A zero entry therefore
        // shows no warning until Next is pressed again.
        InvalidValueWarningText = "";
    }

    private void TriggerNext()
    {
        // Zero counts as "not measured yet". Pressing Next with 0 stores the validation message
        // instead of advancing, and any nonzero value, even a negative one, moves to the next
        // pass.
        if (NPassData.CurrentPass.MeasuredDiameterAfterPassThis != 0)
        {
            NPassData.TriggerNextPass();
        }
        else
        {
            InvalidValueWarningText = NPassData.Settings.Strings.InputValidaton_NotValidInput;
        }
    }
}
