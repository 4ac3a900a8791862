/*
 * Shows the outcome of a force calibration for one axis in a fullscreen modal, building its markup
 * by hand with RenderTreeBuilder. On the first render it picks a suggested test deflection for the
 * current length unit and asks the calibrator for its result. It then sets the status class and
 * summary key and, on failure, builds localized reasons from the calibration result before
 * activating the modal. While the modal is open, the tool's deflection stream updates the live
 * value shown next to the summary. The modal's exit answer either reports approval to the parent
 * through IsApproved or navigates back to the silent tools settings page. Activation has to wait
 * until after the first render, because the modal reference is only captured then.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;

/// <summary>
/// Represents the interface state for individual steps in the calibration wizard.
/// </summary>
public class ForceCalibrationFinish : SubscribingComponent
{
    /// <summary>
    /// Gets or sets the <see cref="ForceCalibrator"/> instance for the tool's axis.
    /// </summary>
    [Parameter]
    public ForceCalibrator? Calibrator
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
    /// Gets or sets event callback occurring once calibration has been approved/not approved.
    /// </summary>
    [Parameter]
    public EventCallback<bool> IsApproved
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the <see cref="ForceCalibrator"/>-axis
    /// display-name.
    /// </summary>
    [Parameter]
    public string? Axis
    {
        get;
        set;
    }

    [Parameter]
    public string? TextButtonVerify
    {
        get;
        set;
    }

    [Inject]
    private NavigationManager navMan { get; set; }

    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree, so it is null until the first
    /// render has completed; ActivateFinishModal relies on it being set.
    /// </summary>
    private ModalGeneric? FinishCalibrationModal { get; set; }

    /// <summary>
    /// Latest value from the tool's deflection stream, 0 until the first sample arrives; shown with
    /// three decimals in the modal.
    /// </summary>
    private double Deflection { get; set; }

    /// <summary>
    /// Set once on the first render: 0.100 when the UI length unit is mm, otherwise 0.004; used as
    /// the format argument of the second approved instruction.
    /// </summary>
    private double SuggestedTestDeflection;

    private const double SuggestedTestDeflectionMetric = 0.100;

    private const double SuggestedTestDeflectionInch = 0.004;

    /// <summary>
    /// Stays false until ActivateFinishModal stores the calibrator's result; it chooses the branch
    /// in BuildModalContent and the value FinishCalibrationModalResponseAsync reports.
    /// </summary>
    private bool IsCalibrationApproved;

    /// <summary>
    /// CSS class appended to the status indicator; it starts as failure and only becomes
    /// "status-success" when the calibration is approved.
    /// </summary>
    private string finishStatus = "status-failure";

    /// <summary>
    /// Resource key of the summary line; it starts at the not-approved text and switches to the
    /// approved key on success.
    /// </summary>
    private string finishResultKey = "DeflectionCalibration_FinishStep_NotApproved.Text";

    /// <summary>
    /// Lines listed under the summary; BuildNotApprovedReasonString replaces the list as a whole,
    /// and it stays empty for an approved calibration.
    /// </summary>
    private List<string> notApprovedReasons = new();


    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The modal is the root element; its body is passed as ChildContent from
        // BuildModalContent, so it reflects this component's state on every render.
        builder.OpenComponent<ModalGeneric>(0);
        // ExitEvent delivers a bool to FinishCalibrationModalResponseAsync, where true reports the
        // result to the parent and false leaves the page.
        builder.AddComponentParameter(1, "ExitEvent", EventCallback.Factory.Create<bool>(this, FinishCalibrationModalResponseAsync));
        builder.AddComponentParameter(2, "IsLightDismissEnabled", false);
        builder.AddComponentParameter(3, "TextButtonCancel", (string)R["Button_Cancel"]);
        // A caller-supplied TextButtonVerify wins. Otherwise the redo text is used, unless
        // ActivateFinishModal has filled in the save text for an approved calibration.
        builder.AddComponentParameter(4, "TextButtonVerify", TextButtonVerify ?? (string)R["DeflectionCalibration_FinishStep_Redo.Text"]);
        builder.AddComponentParameter(5, "ModalSize", ModalSize.Fullscreen);
        builder.AddComponentParameter(6, "TextTitle", (string)R["Force calibration done"]);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildModalContent);
        // This capture is the only place FinishCalibrationModal gets assigned; Blazor fills it in
        // after this render completes, which is why activation runs in OnAfterRender.
        builder.AddComponentReferenceCapture(69, modal => FinishCalibrationModal = (ModalGeneric)modal);
        builder.CloseComponent();

        // From here on, the localized strings are rendered as plain text after the modal and are
        // looked up from R on every render.
        builder.AddMarkupContent(70, "\r\n\r\nHar kan vi vise et artig bilde i bakgrunnen<br>\r\n\r\n");
        builder.AddContent(71, (string)R["DeflectionCalibration_FinishingStep_Confirm_Head"]);
        builder.AddMarkupContent(72, "\r\n");
        builder.AddContent(73, (string)R["DeflectionCalibration_FinishingStep_Confirm_Text"]);
        builder.AddMarkupContent(74, "\r\n\r\n");
        builder.AddContent(75, (string)R["DeflectionCalibration_FinishStep_CurrentDeflection.Text"]);
        builder.AddMarkupContent(76, "\r\n\r\n");
        builder.AddContent(77, (string)R["DeflectionCalibration_FinishStep_NewValues.Text"]);
        builder.AddMarkupContent(78, "\r\n\r\nReasons for failure...<br>\r\n");
        builder.AddContent(79, (string)R["DeflectionCalibration_FinishStep_NotApproved_MultipleNoisy"]);
        builder.AddMarkupContent(80, "\r\n");
        builder.AddContent(81, (string)R["DeflectionCalibration_FinishStep_NotApproved_StepAboveExpected"]);
        builder.AddMarkupContent(82, "\r\n");
        builder.AddContent(83, (string)R["DeflectionCalibration_FinishStep_NotApproved_StepBelowExpected"]);
        builder.AddMarkupContent(84, "\r\n");
        builder.AddContent(85, (string)R["DeflectionCalibration_FinishStep_NotApproved_StepNoisy"]);
        builder.AddMarkupContent(86, "\r\n");
        builder.AddContent(87, (string)R["DeflectionCalibration_FinishStep_NotApproved_StepSizes"]);
        builder.AddMarkupContent(88, "\r\n");
        builder.AddContent(89, (string)R["DeflectionCalibration_FinishStep_NotApproved_TouchStepNoisy"]);
        builder.AddMarkupContent(90, "\r\n\r\n");
        builder.AddContent(91, (string)R["DeflectionCalibration_FinishStep_Title.Text"]);
    }

    /// <summary>
    /// Two columns: the left one holds instructions chosen by IsCalibrationApproved, the right one
    /// holds the status indicator, summary, reasons and live deflection. Sequence numbers are fixed
    /// per code site, as Blazor's diffing expects, and the two branches use separate ranges.
    /// </summary>
    private void BuildModalContent(RenderTreeBuilder content)
    {
        content.OpenElement(8, "div");
        content.AddAttribute(9, "class", "row scroll-container");

        content.OpenElement(10, "div");
        content.AddAttribute(11, "class", "col-6");
        content.OpenElement(12, "section");

        if (IsCalibrationApproved)
        {
            content.OpenElement(13, "h4");
            content.AddContent(14, (string)R["DeflectionCalibration_FinishStep_Title.Text"]);
            content.AddContent(15, " ");
            content.AddContent(16, Axis);
            content.CloseElement();
            content.AddContent(17, (string)R["DeflectionCalibration_FinishStep_SubText.Text"]);

            content.OpenElement(18, "ol");
            // AddListItem uses two sequence numbers, so the items are spaced three apart, with the
            // whitespace markup taking the number between them.
            AddListItem(content, 19, R["DeflectionCalibration_FinishStep_ListA.Text"]);
            content.AddMarkupContent(21, "\r\n                        ");
            // The item text is formatted with SuggestedTestDeflection, for example 0.1 when the
            // unit is mm.
            AddListItem(content, 22, R["DeflectionCalibration_FinishStep_ListB.Text", SuggestedTestDeflection]);
            content.AddMarkupContent(24, "\r\n                        ");
            AddListItem(content, 25, R["DeflectionCalibration_FinishStep_ListC.Text"]);
            content.CloseElement();
        }
        else
        {
            content.OpenElement(27, "h4");
            content.AddContent(28, (string)R["DeflectionCalibration_FinishStepFailed_Title.Text"]);
            content.CloseElement();
            content.AddMarkupContent(29, "\r\n                   ");

            content.OpenElement(30, "p");
            content.AddContent(31, (string)R["DeflectionCalibration_FinishStepFailed_SubText.Text"]);
            content.CloseElement();
            content.AddMarkupContent(32, "\r\n                   ");

            content.OpenElement(33, "p");
            content.AddContent(34, (string)R["DeflectionCalibration_FinishStepFailed_SubTitle.Text"]);
            content.CloseElement();
            content.AddMarkupContent(35, "\r\n                    ");

            content.OpenElement(36, "ol");
            AddListItem(content, 37, R["DeflectionCalibration_FinishStepFailed_ListA.Text"]);
            content.AddMarkupContent(39, "\r\n                        ");
            AddListItem(content, 40, R["DeflectionCalibration_FinishStepFailed_ListB.Text"]);
            content.AddMarkupContent(42, "\r\n                        ");
            AddListItem(content, 43, R["DeflectionCalibration_FinishStepFailed_ListC.Text"]);
            content.CloseElement();
        }

        content.CloseElement();
        content.CloseElement();
        content.AddMarkupContent(45, "\r\n        ");

        content.OpenElement(46, "div");
        content.AddAttribute(47, "class", "col-6 align-self-center");
        content.OpenElement(48, "div");
        content.AddAttribute(49, "class", "container-process-summary");

        content.OpenElement(50, "div");
        // For example, this renders "connection-indicator status-success" after an approved
        // calibration and "connection-indicator status-failure" otherwise.
        content.AddAttribute(51, "class", "connection-indicator " + finishStatus);
        content.CloseElement();
        content.AddMarkupContent(52, "\r\n                ");

        content.OpenElement(53, "div");
        content.AddAttribute(54, "class", "container-process-description");
        // finishResultKey holds a resource key rather than text, so the summary follows the
        // current localization.
        content.AddContent(55, (string)R[finishResultKey]);
        content.AddMarkupContent(56, "<br>");
        // Each reason gets one highlighted line; an empty list renders only the summary and its
        // line break.
        foreach (var reason in notApprovedReasons)
        {
            content.OpenElement(57, "em");
            content.AddAttribute(58, "style", "color:var(--sc-eldatixMitedorSecondaryWarmYellow);");
            content.AddContent(59, reason);
            content.CloseElement();
            content.AddMarkupContent(60, "<br>");
        }
        content.CloseElement();
        content.AddMarkupContent(61, "\r\n               ");

        content.OpenElement(62, "p");
        content.AddContent(63, " Deflection: ");
        // The value is formatted with three decimals under the UI culture, and the unit label from
        // UnitHelper.GetLengthUnit follows in its own span.
        content.AddContent(64, UnitHelper.GetUILengthString(Deflection, AppCultureProp.UICulture, 3));
        content.AddContent(65, " ");
        content.OpenElement(66, "span");
        content.AddAttribute(67, "class", "sml-unit");
        content.AddContent(68, UnitHelper.GetLengthUnit(R));
        content.CloseElement();
        content.CloseElement();

        content.CloseElement();
        content.CloseElement();
        content.CloseElement();
    }

    /// <summary>
    /// Emits an li with sequence for the element and sequence + 1 for its text, so callers must
    /// leave sequence + 1 free.
    /// </summary>
    private static void AddListItem(RenderTreeBuilder content, int sequence, string text)
    {
        content.OpenElement(sequence, "li");
        content.AddContent(sequence + 1, text);
        content.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnAfterRender(bool firstRender)
    {
        // Runs once, at the first point where the captured modal reference exists.
        if (firstRender)
        {
            // The unit is checked only here, so a later unit change does not update the
            // suggestion.
            SuggestedTestDeflection = UnitHelper.CurrentLengthUnit == LengthUnit.mm
                ? SuggestedTestDeflectionMetric
                : SuggestedTestDeflectionInch;

            // Called after the unit choice, so the suggested value is already set when the modal
            // re-renders.
            ActivateFinishModal();
        }

        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// Stream callback: it stores the sample and asks for a re-render.
    /// </summary>
    private void Deflection_OnNext(double deflection)
    {
        Deflection = deflection;
        RunStateHasChanged();
    }

    private void RunStateHasChanged()
    {
        // The re-render is queued through InvokeAsyncWithCulture rather than calling
        // StateHasChanged directly from the stream callback.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Subscribes again on every parameter set; each subscription is tied to
        // CancelSubscriptionToken.
        SubscribeData();
    }

    private void SubscribeData()
    {
        // Tool is assumed non-null. Without streaming data nothing is subscribed, and Deflection
        // stays 0.
        if (Tool!.StreamingData == null)
            return;

        Tool.StreamingData.Deflection.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
    }

    private async Task FinishCalibrationModalResponseAsync(bool isVerified)
    {
        // On verify, the stored approval flag is passed to the parent as it is. A failed
        // calibration therefore hands back false through the same button, which by default reads
        // as redo.
        if (isVerified)
        {
            if (IsCalibrationApproved)
                await IsApproved.InvokeAsync(true);

            else
                await IsApproved.InvokeAsync(false);
        }

        else
        {
            // Any answer other than verify leaves for the silent tools settings page; forceLoad is
            // false, so the navigation stays client-side.
            navMan.NavigateTo("/settings/tools/silenttools", false);
        }
    }

    private void ActivateFinishModal()
    {
        // The result is taken synchronously; when there is no Calibrator, the calibration counts
        // as approved.
        IsCalibrationApproved = Calibrator?.CalculateResultsAsync() ?? true;

        if (IsCalibrationApproved)
        {
            // The save text is only set when the parent supplied no button text, so a parent value
            // is kept.
            TextButtonVerify ??= R["Button_Save"];
            finishResultKey = "DeflectionCalibration_FinishStep_Approved.Text";
            finishStatus = "status-success";
        }
        else
        {
            // A failure keeps the initial failure class and key and only fills the reasons.
            BuildNotApprovedReasonString();
        }

        // Needs the captured reference, which is why this method is only called from the first
        // OnAfterRender.
        FinishCalibrationModal!.Activate();
        // Re-renders so the new status, summary key and reasons appear in the modal.
        InvokeAsyncWithCulture(StateHasChanged);
    }


    /// <summary>
    /// Fills notApprovedReasons only for the first failing check, in the order step size, standard
    /// deviation, regression; when all three pass, the list ends up empty.
    /// </summary>
    private void BuildNotApprovedReasonString()
    {
        var reasons = new List<string>();

        if (Calibrator == null)
        {
            // Without a calibrator, a fixed placeholder line is shown instead of real reasons.
            reasons.Add("- Debugging - ");
            notApprovedReasons = reasons;
            return;
        }

        // The rejected-step lists hold zero-based indices, which also index
        // StepPercentagesOfMedian.
        var stepSizeApproved = Calibrator.CalibrationResult.IsStepSizeApproved;
        var stepSizeRejected = Calibrator.CalibrationResult.SizeRejectedSteps;
        var stepSizesPercentage = Calibrator.CalibrationResult.StepPercentagesOfMedian;

        var sigmaApproved = Calibrator.CalibrationResult.IsStandardDeviationApproved;
        var sigmaRejected = Calibrator.CalibrationResult.StandardDeviationRejectedSteps;

        var regressionApproved = Calibrator.CalibrationResult.IsRegressionResultApproved;

        if (!stepSizeApproved)
        {
            // 1 eller 2 eller 3
            if (stepSizeRejected.Count is >= 1 and <= 3)
            {
                // One line is added per rejected step when there are one to three; zero or more
                // than three fall to the general step-size message.
                foreach (var step in stepSizeRejected)
                {
                    // Deviation from the median in whole percent: 112.4 gives 12 (above expected),
                    // 93.6 gives -6 (below expected), and exactly 0 is reported as below.
                    var progressionPercentage = (int)Math.Round(stepSizesPercentage[step] - 100);

                    var stepComparison = progressionPercentage > 0
                        ? "DeflectionCalibration_FinishStep_NotApproved_StepAboveExpected"
                        : "DeflectionCalibration_FinishStep_NotApproved_StepBelowExpected";

                    progressionPercentage = Math.Abs(progressionPercentage);

                    // The message receives the 1-based step number and the absolute deviation; for
                    // example, index 2 at 93.6 % yields step 3 and 6.
                    reasons.Add(R[stepComparison, step + 1, progressionPercentage]);
                }
            }

            else
            {
                reasons.Add(R["DeflectionCalibration_FinishStep_NotApproved_StepSizes"]);
            }
        }

        else if (!sigmaApproved)
        {
            // 1 eller 2 eller 3
            if (sigmaRejected.Count is >= 1 and <= 3)
            {
                // Same one-to-three rule as for step sizes; any other count gives the
                // multiple-noisy message.
                foreach (var step in sigmaRejected)
                {
                    // Index 0 gets the touch-step message; other indices are passed to the format
                    // unchanged, without adding one.
                    if (step == 0)
                    {
                        reasons.Add(R["DeflectionCalibration_FinishStep_NotApproved_TouchStepNoisy"]);
                    }

                    else
                    {
                        reasons.Add(R["DeflectionCalibration_FinishStep_NotApproved_StepNoisy", step]);
                    }
                }
            }

            else
            {
                reasons.Add(R["DeflectionCalibration_FinishStep_NotApproved_MultipleNoisy"]);
            }
        }

        else if (!regressionApproved)
        {
            // A regression failure reuses the step-size message and adds a literal line naming the
            // 1-based index of the first size-rejected step.
            reasons.Add(R["DeflectionCalibration_FinishStep_NotApproved_StepSizes"]);
            reasons.Add($"Steg {stepSizeRejected[0] + 1} skilte seg mest ut");
        }

        // Replaces any earlier list as a whole.
        notApprovedReasons = reasons;
    }
}
