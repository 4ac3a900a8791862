/*
 * Runs a page-by-page force calibration wizard for the current silent tool. It shows an
 * introduction, a no-load reference page, one measurement page per entry in forceInputs, and a
 * finish page where the user approves or rejects the axis. Each render picks the page from
 * ShowPage and, as it does so, sets onContinue and the button state. Continue then runs that
 * action and advances the page. The X axis is calibrated first and then Y; approving Y saves
 * through the calibrator and leaves for the tool settings. Navigation stays blocked from
 * calibrator start until Dispose.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.Common.Logging;
using System;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;

[Route("/force")]
public class ForceCalibration : Blazor.Components.SubscribingComponent
{
	/// <summary>
	/// Force values for the measurement pages, in the order they are shown. MeasureStep passes
	/// forceInputs[activeMeasureStep] to the calibrator, and the number of entries fixes how many
	/// measurement pages there are.
	/// </summary>
	private List<double> forceInputs = [49.05, 0, 196.2, 245.25];
	[Inject]
	private ISystemInfoService systemIdService { get; set; }
	[Inject]
	private Common.IStoragePathProvider storagePathProvider { get; set; }
	[Inject]
	private NavigationManager navigationManager { get; set; }
	[Inject]
	private NavigationControl navigationControl { get; set; }
	[Inject]
	private ICurrentToolService CurrentToolService {get; set;}
	/// <summary>
	/// Index of the page on screen. Continue increments it, ContinueCalibrationAsync resets it to 0
	/// or 1, and BuildRenderTree picks the page from it.
	/// </summary>
	int ShowPage;
	int PageCount;
	int MeasureStepsCount;
	/// <summary>
	/// Disables the Continue button while true. Render clears it on the first two pages and
	/// Continue sets it. On measurement pages only the child component clears it, through the
	/// isNotReadyChanged binding.
	/// </summary>
	bool isContinueDisabled = true;
	bool isBusy = false;
	/// <summary>
	/// Cleared when the finish page renders and set again by ContinueCalibrationAsync.
	/// </summary>
	bool isContinueShown = true;
	/// <summary>
	/// Index into forceInputs for the next measurement. It advances together with ShowPage, so page
	/// 2 uses entry 0 and page 5 uses entry 3.
	/// </summary>
	int activeMeasureStep;
	private string axis = default!;
	private string buttonText = default!;
	/// <summary>
	/// True while the X axis is being calibrated; MeasureStep and ContinueCalibrationAsync branch
	/// on it to call the X or Y methods.
	/// </summary>
	bool isMeasuringX = true;
	SilentToolsRepresentation Tool { get; set; } = default!;
	private ForceCalibrator calibrator = default!;
	/// <summary>
	/// Step action chosen during render for the page on screen and run by Continue; when it is
	/// null, Continue only advances the page.
	/// </summary>
	private Func<Task>? onContinue;

	private void SetPage(int page)
	{
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.ConnectionRequired>(0);
		__builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<Blazor.Components.Tile>(2);
			__builder2.AddComponentParameter(3, "CssClass", (object)"p-0 grs-1 gcs-1 gre-end gce-end");
			__builder2.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
			{
				// Rendering also sets onContinue and the button state, so the action Continue runs
				// belongs to the page that was last rendered.
				if (ShowPage == 0)
				{
					isContinueDisabled = false;
					onContinue = null;
					__builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration.ForceIntroduction>(5);
					__builder3.CloseComponent();
				}
				else if (ShowPage == 1)
				{
					isContinueDisabled = false;
					onContinue = ReferenceStep;
					__builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration.ForceNoLoad>(6);
					__builder3.AddComponentParameter(7, "Axis", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(axis));
					__builder3.AddComponentParameter(8, "Tool", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.SilentToolsRepresentation>(this.Tool));
					__builder3.AddComponentParameter(9, "isInitial", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
					__builder3.CloseComponent();
				}
				else if (ShowPage >= PageCount - 1)
				{
					// With the default four inputs PageCount is 7, and this branch takes ShowPage
					// 6. The button row is hidden, and the finish component reports its verdict
					// through IsApproved, which calls ContinueCalibrationAsync.
					isContinueShown = false;
					__builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration.ForceCalibrationFinish>(10);
					__builder3.AddComponentParameter(11, "Axis", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(axis));
					__builder3.AddComponentParameter(12, "TextButtonVerify", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(buttonText));
					__builder3.AddComponentParameter(13, "Tool", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.SilentToolsRepresentation>(this.Tool));
					__builder3.AddComponentParameter(14, "Calibrator", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration.ForceCalibrator>(calibrator));
					__builder3.AddComponentParameter(15, "IsApproved", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, ContinueCalibrationAsync)));
					__builder3.CloseComponent();
				}
				else
				{
					// Measurement pages, 2 to PageCount - 2. isContinueDisabled is not reset here,
					// so the button stays disabled after Continue until ForceMeasurement reports
					// it ready.
					onContinue = MeasureStep;
					__builder3.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration.ForceMeasurement>(16);
					__builder3.AddComponentParameter(17, "Axis", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(axis));
					__builder3.AddComponentParameter(18, "StepForceInputs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<double>>(forceInputs));
					__builder3.AddComponentParameter(19, "Step", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(activeMeasureStep));
					__builder3.AddComponentParameter(20, "Tool", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.SilentToolsRepresentation>(this.Tool));
					__builder3.AddComponentParameter(21, "isNotReady", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(isContinueDisabled));
					__builder3.AddComponentParameter(22, "isNotReadyChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => isContinueDisabled = __value, isContinueDisabled)));
					__builder3.CloseComponent();
				}
				if (isContinueShown)
				{
					__builder3.OpenElement(23, "div");
					__builder3.AddAttribute(24, "class", "d-flex gap-1 col-12 justify-content-end");
					// While a step action runs, a spinner takes the place of the button.
					if (isBusy)
					{
						__builder3.AddMarkupContent(25, "<div class=\"spinner-border\" role=\"status\"></div>");
					}
					else
					{
						__builder3.OpenElement(26, "button");
						__builder3.AddAttribute(27, "class", "btn btn-secondary");
						__builder3.AddAttribute(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Continue));
						__builder3.AddAttribute(29, "disabled", isContinueDisabled);
						__builder3.AddContent(30, (object)(string)base.R["Button_Continue"]);
						__builder3.CloseElement();
					}
					__builder3.CloseElement();
				}
				__builder3.OpenElement(31, "ul");
				__builder3.AddAttribute(32, "class", "dots dots-top");
				// Draws one dot per page and marks the dot for ShowPage as active.
				for (int i = 0; i < PageCount; i++)
				{
					// A for loop shares one variable across its iterations; copying it gives each
					// click handler its own page number.
					var index = i;
					__builder3.OpenElement(33, "li");
					__builder3.OpenElement(34, "div");
					__builder3.AddAttribute(35, "class", ShowPage == index ? "active" : "");
					__builder3.AddAttribute(36, "onclick", (Action)(() => SetPage(index)));
					__builder3.CloseElement();
					__builder3.CloseElement();
				}
				__builder3.CloseElement();
			});
			__builder2.CloseComponent();
		});
		__builder.CloseComponent();
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		// The as cast yields null for any other tool type, and the check below then returns
		// without creating a calibrator.
		Tool = CurrentToolService.CurrentTool as SilentToolsRepresentation;
		if (Tool?.ToolState != Tooling.ToolState.Ready)
		{
			return;
		}
		// Starts the calibration only once per component instance and blocks navigation until
		// Dispose lifts it.
		if (calibrator == null)
		{
			navigationControl.NavigationState = Blazor.Components.Navigation.NavigationRestriction.Blocked;
			calibrator = Tool.StartForceCalibration(128, 0.993, storagePathProvider.BasePath);
			// When an X result is already saved, the wizard starts at page 0 on the Y axis.
			if (calibrator.TryGetSavedAxis('X'))
			{
				isMeasuringX = false;
				activeMeasureStep = 0;
				ShowPage = 0;
				axis = "Y axis";
				buttonText = null;
			}
		}
	}

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
		// Four inputs give seven pages: introduction, no-load reference, four measurements and the
		// finish page.
		MeasureStepsCount = forceInputs.Count;
		PageCount = MeasureStepsCount + 3;
		// Runs after OnInitialized and on each parameter update, so these values replace any set
		// there.
		axis = "X axis";
		buttonText = R["Button_Continue"];
	}

	private Task ResetOffset()
	{
		Tool.ResetLoadOffset();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Clears the load offset before the no-load reference is recorded. Continue runs this on page
	/// 1.
	/// </summary>
	private async Task ReferenceStep()
	{
		Tool.ResetLoadOffset();
		await calibrator.AddReferenceStepAsync();
		Log.Write(LogLevel.Trace, "Adding ReferenceStep, page: {0}", ShowPage);
	}

	/// <summary>
	/// Records the force for the current step on the active axis. It then moves to the next entry,
	/// so the following measurement page uses the next force.
	/// </summary>
	private async Task MeasureStep()
	{
		if (isMeasuringX )
		{
			await calibrator.AddMeasureStepXAsync(forceInputs[activeMeasureStep]);
		}
		else
		{
			await calibrator.AddMeasureStepYAsync(forceInputs[activeMeasureStep]);
		}
		Log.Write(LogLevel.Trace, "Adding measure step: {0}", activeMeasureStep);
		activeMeasureStep++;
	}

	/// <summary>
	/// Handles the verdict from the finish page. Approving X restarts the wizard at page 0 for Y.
	/// Approving Y saves the calibration with the system id and navigates to the tool settings, or
	/// logs an error and stays on the page. Rejecting returns to page 1 to redo the reference and
	/// every measurement of the same axis.
	/// </summary>
	private async Task ContinueCalibrationAsync(bool stepOk)
	{
		if (stepOk)
		{
			if (isMeasuringX)
			{
				isMeasuringX = false;
				activeMeasureStep = 0;
				ShowPage = 0;
				axis = "Y axis";
				buttonText = null;
				await SetTargetAngle();
			}
			else
			{
				if (await calibrator.TrySaveAsync(storagePathProvider.BasePath, systemIdService.GetSystemId()))
				{
					navigationManager.NavigateTo("/settings/tools/silenttools", false, false);
				}
				else
				{
					Log.Write(LogLevel.Error, "Saving force calibration failed");
				}
			}
		}
		else
		{
			activeMeasureStep = 0;
			ShowPage = 1;
		}
		// Brings back the button row; if the finish page is still shown, its next render hides it
		// again.
		isContinueShown = true;
	}

	/// <summary>
	/// Disabling first keeps a second click from starting the step again while it runs. After the
	/// step the button is disabled again, so the next measurement page opens disabled. ShowPage
	/// advances whether or not a step ran.
	/// </summary>
	private async Task Continue()
	{
		isContinueDisabled = true;
		if(onContinue != null)
		{
			isBusy = true;
			await onContinue.Invoke();
			isContinueDisabled = true;
			isBusy = false;
		}
		ShowPage++;
	}

	private async Task SetTargetAngle()
	{
		if (Tool?.State == ToolRepresentationState.ConnectionFailed)
		{
			if (isMeasuringX)
			{
			}
		}
	}

	/// <summary>
	/// Drops the tool reference and lifts the navigation block set in OnInitialized.
	/// </summary>
	public override void Dispose()
	{
		Tool = null;
		navigationControl.NavigationState = Blazor.Components.Navigation.NavigationRestriction.None;
		base.Dispose();
	}
}
