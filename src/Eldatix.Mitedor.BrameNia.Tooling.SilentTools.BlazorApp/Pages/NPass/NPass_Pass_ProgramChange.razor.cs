/*
 * Renders one pass of a numbered sequence of passes as five tiles and lets the user enter the
 * diameter measured after the cut. Every shown value comes from the cascaded NPassData: its
 * current pass supplies the calculated target diameter, the measured diameter and the deviation;
 * its settings supply label and unit text; its setup supplies the number format. Typing a
 * measurement calls TriggerMeasuredDiameterUpdateEvent, which hands the value to NPassData.
 * Pressing Next calls TriggerNext, which advances only once a nonzero measurement exists and
 * otherwise stores a warning that the next render passes to the input field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass;
/// <summary>
/// The whole view is built in code, so any layout change means editing BuildRenderTree and keeping
/// its sequence numbers consistent.
/// </summary>
public class NPass_Pass_ProgramChange : ComponentBase
{
    /// <summary>
    /// Supplied by an ancestor component; every render and both handlers dereference it without a
    /// null check, so this component must sit inside a provider of NPassData.
    /// </summary>
    [CascadingParameter]
    public NPassData NPassData { get; set; }

    /// <summary>
    /// Starts as null and is set only by the two handlers below; it reaches the screen through the
    /// input field's InvalidInputString parameter on the following render.
    /// </summary>
    string InvalidValueWarningText;

    /// <summary>
    /// The integer passed to each builder call is a sequence number the renderer uses to match
    /// output between renders. Each one must stay fixed for its position and never repeat, so new
    /// content gets fresh numbers rather than shifting existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", "place-npass-pass-thispass-calculated-target-diameter");
        // Child content is a delegate the Tile invokes with its own builder, so these calls run
        // when the Tile renders, reading NPassData at that moment.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "container p-0 h-100 d-grid align-content-center");
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "row  align-items-center");
            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "col d-grid justify-content-center");
            content.OpenElement(12, "label");
            content.AddAttribute(13, "for", "NPassData.currentPass.ToolDiameterPassThis");
            content.AddAttribute(14, "class", "col-form-label");
            content.AddContent(16, NPassData.Settings.Strings.Diameter_Target_Calculated);
            content.CloseElement();
            content.AddMarkupContent(17, "\n                ");
            content.OpenElement(18, "h1");
            content.AddAttribute(19, "id", "NPassData.currentPass.ToolDiameterPassThis");
            content.AddAttribute(20, "class", "lh-1");
            // The number is formatted with the setup's format string; with a format such as "F2",
            // 12.3456 would show as 12.35.
            content.AddContent(22, NPassData.CurrentPass.ToolDiameterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            content.AddContent(23, " ");
            content.OpenElement(24, "small");
            content.AddContent(26, NPassData.Settings.Units.UnitString);
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(27, "\n                ");
            content.OpenElement(28, "small");
            content.AddAttribute(29, "class", "text-muted small lh-1");
            content.AddContent(31, NPassData.Settings.Strings.TargetForThisPass);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\n\n");

        // Tile for the current pass, holding the measurement input plus Restart and Next controls.
        builder.OpenComponent<Tile>(33);
        builder.AddComponentParameter(34, "CssClass", "place-npass-pass-thispass-measured-diameter bg-dark");
        builder.AddComponentParameter(35, "InfoURL", "npass/pass");
        // Builds a title such as "Pass 2 / 5" when the Pass string is "Pass", the current pass
        // number is 2 and the pass count is 5.
        builder.AddComponentParameter(36, "Title", NPassData.Settings.Strings.Pass + " " + NPassData.CurrentPassNumber.ToString() + " / " + NPassData.NumberOfPasses.ToString());
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(38, "div");
            content.AddAttribute(39, "class", "container p-0 h-100 d-grid align-content-center");
            content.OpenElement(41, "div");
            content.AddAttribute(42, "class", "row align-items-center");
            content.OpenElement(44, "div");
            content.AddAttribute(45, "class", "col d-grid justify-content-center");
            content.OpenComponent<NPass_InputField>(47);
            content.AddComponentParameter(48, "Name", NPassData.Settings.Strings.Diameter_Measured);
            content.AddComponentParameter(49, "CssClassInputGroup", "NPass_innput_width isInvalid");
            content.AddComponentParameter(50, "UnitDescription", NPassData.Settings.Units.UnitString);
            content.AddComponentParameter(51, "CssClassInputGroupText", "bg-overrideto-lightdark");
            // Seeds the input with the stored measurement, so the field shows whatever NPassData
            // holds after each render.
            content.AddComponentParameter(52, "InputValue", NPassData.CurrentPass.MeasuredDiameterAfterPassThis);
            content.AddComponentParameter(53, "IsAutoFocus", true);
            // Carries the warning set by TriggerNext; it is cleared again as soon as the input
            // reports a value.
            content.AddComponentParameter(54, "InvalidInputString", InvalidValueWarningText);
            // Creating the callback with this component as receiver makes Blazor re-render this
            // component after the handler runs, which is how a cleared warning disappears.
            content.AddComponentParameter(55, "OnValueChange", EventCallback.Factory.Create<double>(this, TriggerMeasuredDiameterUpdateEvent));
            content.AddComponentParameter(56, "ParseErrorMessage", NPassData.Settings.Strings.InputValidaton_NotValidInput);
            content.CloseComponent();
            content.AddMarkupContent(57, "\n                ");
            content.OpenElement(58, "small");
            content.AddAttribute(59, "class", "text-muted small mt-1");
            content.AddContent(61, NPassData.Settings.Strings.MeasureDiameterAfterCut);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(62, "\n    ");
            content.OpenElement(63, "div");
            content.AddAttribute(64, "class", "text-end");
            // Receives no parameters here; any restart logic lives inside that component.
            content.OpenComponent<NPass_RestartButton>(66);
            content.CloseComponent();
            content.AddMarkupContent(67, "\n        ");
            content.OpenComponent<Button>(68);
            // Same receiver rule as the input callback: after TriggerNext the component
            // re-renders, showing either the next pass or the warning.
            content.AddComponentParameter(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerNext));
            content.AddComponentParameter(70, "class", "ms-2");
            content.AddComponentParameter(71, "Icon", "navigate_next");
            content.AddComponentParameter(72, "Color", ButtonColor.Primary);
            content.AddAttribute(73, "ChildContent", (RenderFragment)(buttonContent =>
            {
                buttonContent.AddContent(74, NPassData.Settings.Strings.Next);
            }));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\n\n");

        // Shows the current pass's deviation in the same format and unit as the target diameter.
        builder.OpenComponent<Tile>(76);
        builder.AddComponentParameter(77, "CssClass", "place-npass-pass-thispass-deviation");
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(79, "div");
            content.AddAttribute(80, "class", "container p-0 h-100 d-grid align-content-center");
            content.OpenElement(82, "div");
            content.AddAttribute(83, "class", "row  align-items-center");
            content.OpenElement(85, "div");
            content.AddAttribute(86, "class", "col d-grid justify-content-center");
            content.OpenElement(88, "label");
            content.AddAttribute(89, "for", "NPassData.currentPass.DeviationAfterPassThis");
            content.AddAttribute(90, "class", "col-form-label");
            content.AddContent(92, NPassData.Settings.Strings.Deviation);
            content.CloseElement();
            content.AddMarkupContent(93, "\n                ");
            content.OpenElement(94, "h1");
            content.AddAttribute(95, "id", "NPassData.currentPass.DeviationAfterPassThis");
            // Shows whatever DeviationAfterPassThis holds in NPassData; this component never
            // computes the deviation itself.
            content.AddContent(97, NPassData.CurrentPass.DeviationAfterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            content.AddContent(98, " ");
            content.OpenElement(99, "small");
            content.AddContent(101, NPassData.Settings.Units.UnitString);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(102, "\n\n");

        // The setup and history tiles only host child components, which receive no parameters from
        // here.
        builder.OpenComponent<Tile>(103);
        builder.AddComponentParameter(104, "CssClass", "place-npass-pass-setup");
        builder.AddComponentParameter(105, "Title", NPassData.Settings.Strings.SetupInformation);
        builder.AddAttribute(106, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(107, "div");
            content.AddAttribute(108, "class", "container overflow-auto p-0 h-100 d-grid align-content-center");
            content.OpenElement(110, "div");
            content.AddAttribute(111, "class", "row  align-items-center");
            content.OpenElement(113, "div");
            content.AddAttribute(114, "class", "col d-grid justify-content-center");
            content.OpenComponent<NPass_SetupViewer>(116);
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\n\n");

        builder.OpenComponent<Tile>(118);
        builder.AddComponentParameter(119, "CssClass", "place-npass-pass-history");
        builder.AddComponentParameter(120, "Title", NPassData.Settings.Strings.PassHistory);
        builder.AddAttribute(121, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(122, "div");
            content.AddAttribute(123, "class", "container overflow-auto p-0 h-100 d-grid align-content-center");
            content.OpenElement(125, "div");
            content.AddAttribute(126, "class", "row  align-items-center");
            content.OpenElement(128, "div");
            content.AddAttribute(129, "class", "col d-grid justify-content-center");
            content.OpenComponent<NPass_HistoryTable>(131);
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Called by the input field with the parsed value whenever the user changes it.
    /// </summary>
    void TriggerMeasuredDiameterUpdateEvent(double inputValue)
    {
        // Skips the update when the value is unchanged, so NPassData is notified only of real
        // changes; an equal value still clears the warning below.
        if (NPassData.CurrentPass.MeasuredDiameterAfterPassThis != inputValue)
        {
            NPassData.UpdateMeasuredDiameter(inputValue);
        }

        // Clearing happens on every reported value, including zero, so the warning reappears only
        // when Next is pressed again.
        InvalidValueWarningText = string.Empty;
    }

    /// <summary>
    /// Handler for the Next button; the mouse event data is not used.
    /// </summary>
    void TriggerNext()
    {
        // Zero stands for "no measurement yet", checked by exact equality. With a stored value of
        // 0, the pass does not advance; with 12.4 it does.
        if (NPassData.CurrentPass.MeasuredDiameterAfterPassThis != 0)
        {
            NPassData.TriggerNextPass();
        }
        else
        {
            // Reuses the invalid-input string as the warning; it appears on the input field once
            // the re-render that follows this click passes it down.
            InvalidValueWarningText = NPassData.Settings.Strings.InputValidaton_NotValidInput;
        }
    }
}
