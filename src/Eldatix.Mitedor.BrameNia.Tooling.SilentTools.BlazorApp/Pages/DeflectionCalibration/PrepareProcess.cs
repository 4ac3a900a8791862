/*
 * Renders the preparation step of the deflection calibration as a localized heading with two
 * bullet points, followed by a modal listing the five later calibration steps in order. The modal
 * instance is captured during rendering into StepsOverviewModal, so ShowModal has an effect only
 * after the component has rendered at least once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;

/// <summary>
/// Step of the deflection calibration before the measurements: how the process is prepared; <see cref="ShowModal"/> shows
/// the overview of the steps that follow.
/// </summary>
public class PrepareProcess : SubscribingComponent
{
    /// <summary>
    /// These are resource keys, not display text; each is looked up through R when the overview
    /// renders, and the array order sets the numbering of the ordered list.
    /// </summary>
    private static readonly string[] StepTitles =
    [
        "DeflectionCalibration_NoLoadStep_Title.Text",
        "DeflectionCalibration_TouchWorkpieceStep_Title.Text",
        "DeflectionCalibration_EliminateBacklashStepStep_Title.Text",
        "DeflectionCalibration_MeasurementStep_Title.Text",
        "DeflectionCalibration_FinishStep_Title.Text",
    ];

    /// <summary>
    /// Set by the reference capture in BuildRenderTree and null until the first render.
    /// </summary>
    private ModalGeneric? StepsOverviewModal;

    /// <summary>
    /// Calls made before the first render do nothing, because the modal reference is still null.
    /// </summary>
    public void ShowModal()
    {
        StepsOverviewModal?.Activate();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(1, "h4");
        builder.AddContent(2, (string)R["DeflectionCalibration_PrepareProcessStep_Title.Text"]);
        builder.CloseElement();
        builder.OpenElement(3, "ul");
        builder.OpenElement(4, "li");
        builder.AddContent(5, (string)R["DeflectionCalibration_PrepareProcessStep_ListA.Text"]);
        builder.CloseElement();
        builder.OpenElement(6, "li");
        builder.AddContent(7, (string)R["DeflectionCalibration_PrepareProcessStep_ListB.Text"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Both buttons are hidden, so the modal only presents information.
        builder.OpenComponent<ModalGeneric>(8);
        builder.AddComponentParameter(9, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(10, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(11, "TextTitle", (string)R["DeflectionCalibration_ShowStepsOverview.Text"]);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(13, "ol");
            foreach (var title in StepTitles)
            {
                content.OpenElement(14, "li");
                content.AddContent(15, (string)R[title]);
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(16, value => StepsOverviewModal = (ModalGeneric)value);
        builder.CloseComponent();
    }
}
