using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;
/// <summary>
/// Partial class for the Finish.razor component.
/// </summary>
public partial class Finish : SubscribingComponent
{
    /// <summary>
    /// Injected dependency for managing silent tools backend operations.
    /// </summary>
    [Inject]
    ISilentToolsBackend stBackend { get; set; } = null!;

    /// <summary>
    /// Injected dependency for managing application state.
    /// </summary>
    [Inject]
    private AppState appState { get; set; } = null!;

    /// <summary>
    /// Injected dependency for managing navigation within the application.
    /// </summary>
    [Inject]
    NavigationManager navMan { get; set; } = null!;

    /// <summary>
    /// Deflection calibration process.
    /// </summary>
    [Parameter, EditorRequired]
    public required DeflectionCalibrator Calibrator { get; set; }

    /// <summary>
    /// Connected tool representation
    /// </summary>
    [Parameter, EditorRequired]
    public required IToolRepresentation Tool { get; set; }

    /// <summary>
    /// Redo calibration processs.
    /// </summary>
    [Parameter]
    public EventCallback Redo { get; set; }

    /// <summary>
    /// Event callback triggered when finishing the calibration process.
    /// </summary>
    [Parameter]
    public EventCallback FinishEvent { get; set; }

    /// <summary>
    /// Determines whether the calibration has been approved.
    /// </summary>
    bool IsCalibrationApproved;

    /// <summary>
    /// Flag indicating whether the calibration is currently being saved.
    /// </summary>
    bool isSaving;

    /// <summary>
    /// Remember the save button for focus to confirm true when component is rendered
    /// </summary>
    Button? saveButton;

    /// <summary>
    /// Focuses the save button after the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await FocusContinueButton();
        }           

        await base.OnAfterRenderAsync(firstRender);
    }


    /// <summary>
    /// Focuses on the continue button by trying to access its ButtonElementRef.
    /// </summary>
    private async Task FocusContinueButton()
    {
        if (saveButton?.ButtonElementRef.HasValue == true)
        {
           await saveButton.ButtonElementRef.Value.FocusAsync();
        }
    }

    /// <summary>
    /// Gets or sets the suggested test deflection value in the current length unit.
    /// </summary>
    double SuggestedTestDeflection;

    // Suggested test deflection values for metric and inch units.
    const double SuggestedTestDeflectionMetric = 0.1;
    const double SuggestedTestDeflectionInch = 0.004;

    /// <summary>
    /// Gets or sets the text value of the verification button, indicating the state for SilentTools bar or Calibrate again.
    /// </summary>
    string? textButtonVerify;

    /// <summary>
    /// Gets the current deflection value.
    /// </summary>
    private double Deflection { get; set; }

    /// <summary>
    /// Flag indicating whether the deflection stream has already been subscribed.
    /// </summary>
    bool isDeflectionSubscribed;

    /// <summary>
    /// Called after the component has rendered. Sets the suggested test deflection and evaluates the results on the first render.
    /// </summary>
    /// <param name="firstRender">True if this is the first render</param>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {

          SuggestedTestDeflection = UnitHelper.CurrentLengthUnit == LengthUnit.mm ? SuggestedTestDeflectionMetric : SuggestedTestDeflectionInch; 
          
            ActivateFinishModal();
        }
        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// Handles incoming deflection data from the connected tool stream.
    /// </summary>
    /// <param name="deflection">The deflection value in mm.</param>
    private void Deflection_OnNext(double deflection)
    {
        Deflection = deflection;
        RunStateHasChanged();
    }

    /// <summary>
    /// Triggers a state change within the context of the culture.
    /// </summary>
    private void RunStateHasChanged() => InvokeAsyncWithCulture(StateHasChanged);

    /// <summary>
    /// Called when the component's parameters are set. Subscribes to data streams if available.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        SubscribeData();
    }

    /// <summary>
    /// Subscribes to the streaming data for deflection.
    /// </summary>
    private void SubscribeData()
    {
        if (isDeflectionSubscribed) return;
        if (Tool.State != ToolRepresentationState.Ready) return;

        var streamingData = (Tool as ILoadSource)?.StreamingData;
        if (streamingData == null) return;

        streamingData.Deflection.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
        isDeflectionSubscribed = true;
    }

    /// <summary>
    /// Saves the calibration results and invokes the finish event if calibration is approved and saved.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    private Task SaveCalibration()
    {
        return FinishCalibrationModalResponseAsync(isVerified: true);
    }

    /// <summary>
    /// Cancels the calibration process and triggers the finish event.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    private Task CancelCalibration()
    {
        return FinishCalibrationModalResponseAsync(isVerified: false);
    }


    /// <summary>
    /// Responds to the finish calibration modal's approval or rejection.
    /// </summary>
    /// <param name="isVerified">Indicates whether the calibration is approved.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task FinishCalibrationModalResponseAsync(bool isVerified)
    {
        if (isVerified)
        {
            if (IsCalibrationApproved)
            {

                isSaving = true;

                if (!await Calibrator.TrySaveAsync(stBackend.FileStorageBasePath, stBackend.SystemId))
                {
                    Log.Write(LogLevel.Warning, "Could not save new calibration values to tool");
                    isSaving = false;
                    return;
                }

                await FinishEvent.InvokeAsync();
            }
            else
            {
                await Redo.InvokeAsync();
            }
        }
        else
        {
            if (IsCalibrationApproved)
            {
                Calibrator?.RestoreCalibrationValuesFromBlob();
            }
            await FinishEvent.InvokeAsync();
        }
    }

    /// <summary>
    /// Activates the finish modal to display the calibration results.
    /// </summary>
    private void ActivateFinishModal()
    {
        IsCalibrationApproved = Calibrator?.CalculateResultsAsync() ?? true;

        if (IsCalibrationApproved)
        {
            textButtonVerify = R["Button_Save"];
            finishResultKey = "DeflectionCalibration_FinishStep_Approved.Text";
            finishStatus = "status-success";
        }
        else
        {
            BuildNotApprovedReasonString();
        }       

        InvokeAsyncWithCulture(StateHasChanged);
    }
    private string finishStatus = "status-failure";
    private string finishResultKey = "DeflectionCalibration_FinishStep_NotApproved.Text";

    private List<string> notApprovedReasons = new();
    private void BuildNotApprovedReasonString()
    {
        var notApproved = new List<string>();

        if(Calibrator == null)
        {
            notApproved.Add($"- Debugging - ");
            notApprovedReasons = notApproved;

            return;
        }

        var isStepSizeApproved = Calibrator.CalibrationResult.IsStepSizeApproved;
        var sizeRejectedSteps = Calibrator.CalibrationResult.SizeRejectedSteps;
        var stepPercentagesOfMedian = Calibrator.CalibrationResult.StepPercentagesOfMedian;

        var isStandardDeviationApproved = Calibrator.CalibrationResult.IsStandardDeviationApproved;
        var standardDeviationRejectedSteps = Calibrator.CalibrationResult.StandardDeviationRejectedSteps;

        var isRegressionResultApproved = Calibrator.CalibrationResult.IsRegressionResultApproved;

        if (!isStepSizeApproved)
        {
            if (sizeRejectedSteps.Count.IsInRange(1, 3))
            {
                foreach (var i in sizeRejectedSteps)
                {
                    var percentageOfMedian = (int)Math.Round(stepPercentagesOfMedian[i] - 100);
                    var resourceKey = percentageOfMedian > 0 ? $"DeflectionCalibration_FinishStep_NotApproved_StepAboveExpected" : $"DeflectionCalibration_FinishStep_NotApproved_StepBelowExpected";
                    percentageOfMedian = Math.Abs(percentageOfMedian);
                    notApproved.Add($"{R[resourceKey, i + 1, percentageOfMedian]}");
                }
            }
            else
            {
                notApproved.Add($"{R["DeflectionCalibration_FinishStep_NotApproved_StepSizes"]}");
            }
        }
        else if (!isStandardDeviationApproved)
        {
            if (standardDeviationRejectedSteps.Count.IsInRange(1, 3))
            {
                foreach (var i in standardDeviationRejectedSteps)
                {
                    if (i == 0)
                    {
                        notApproved.Add($"{R["DeflectionCalibration_FinishStep_NotApproved_TouchStepNoisy"]}");
                    }
                    else
                    {
                        notApproved.Add($"{R["DeflectionCalibration_FinishStep_NotApproved_StepNoisy", i]}");
                    }
                }
            }
            else
            {
                notApproved.Add($"{R["DeflectionCalibration_FinishStep_NotApproved_MultipleNoisy"]}");
            }
        }
        else if (!isRegressionResultApproved)
        {
            notApproved.Add($"{R["DeflectionCalibration_FinishStep_NotApproved_StepSizes"]}");
        }

        notApprovedReasons = notApproved;
    }
}
