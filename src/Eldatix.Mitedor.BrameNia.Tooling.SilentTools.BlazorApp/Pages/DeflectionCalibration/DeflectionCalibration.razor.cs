/*
 * Drives a multi-page deflection calibration wizard for the current tool, built by hand with a
 * RenderTreeBuilder and rendered as the child content of ConnectionRequired. ShowPage selects the
 * step component. Continue runs the action stored in onContinue and then advances ShowPage by one,
 * while each page's render branch sets onContinue, isInitial and the Continue button's enabled
 * state for the next click. Child steps report readiness back through ContinueAsync. The
 * calibrator is created at the reference step, receives one measure step per page from page 7 on,
 * and is handed to the Finish page, which can restart at the reference step.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ForceCalibration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Calibration;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration
{
    public class DeflectionCalibration : SubscribingComponent
    {
        #region Properties ##------------------------------------------------##
        /// <summary>
        /// Raised when the user confirms discarding the wizard with the cancel button, and passed
        /// to the Finish page as its FinishEvent.
        /// </summary>
        [Parameter]
        public EventCallback ExitEvent { get; set; }

        /// <summary>
        /// Captured from the rendered Continue button so OnAfterRenderAsync can focus it; null
        /// until that button has been rendered.
        /// </summary>
        Button continueButton;

        #endregion Properties ##---------------------------------------------##

        #region Rendering ##-------------------------------------------------##

        /// <summary>
        /// The wizard is not rendered directly but handed to ConnectionRequired as its ChildContent
        /// fragment.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConnectionRequired>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildCalibrationContent);
            builder.CloseComponent();
        }

        private void BuildCalibrationContent(RenderTreeBuilder builder)
        {
            // A missing tool and a tool without the DeflectionCalibration feature both fail this
            // test, because a null result from the conditional access is not equal to true; only
            // the localized message is shown then.
            if (ToolRepresentation?.Features.Contains(AppFeature.DeflectionCalibration) != true)
            {
                // Sequence numbers are literal constants, one per call site, which the renderer
                // uses to match frames between renders; they should stay fixed and unique.
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "h-100 w-100 text-center");
                // The bare CssScope attribute tags each element with the component's scoped-CSS
                // identifier so its isolated styles apply.
                builder.AddAttribute(4, CssScope);
                builder.OpenElement(5, "h6");
                builder.AddAttribute(6, "class", "my-auto");
                builder.AddAttribute(7, CssScope);
                builder.AddContent(8, (string)R["No_License_or_Feature_not_available"]);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenComponent<NavigationBlocker>(9);
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\r\n        ");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card-body d-grid calibration-container h-100");
            builder.AddAttribute(13, CssScope);

            BuildPageDots(builder);
            BuildCurrentPage(builder);
            BuildButtons(builder);

            builder.CloseElement();
        }

        private void BuildPageDots(RenderTreeBuilder builder)
        {
            builder.OpenElement(14, "ul");
            builder.AddAttribute(15, "class", "dots dots-top justify-self-center position-relative");
            builder.AddAttribute(16, CssScope);
            // One dot per entry of PagesToShow, so the intro dot disappears when page 0 is removed
            // for Jalvono tools; the dot equal to ShowPage gets the active class.
            foreach (int page in PagesToShow)
            {
                builder.OpenElement(17, "li");
                builder.AddAttribute(18, CssScope);
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", ShowPage == page ? "active" : "");
                builder.AddAttribute(21, "onclick", (Action)(() => SetPage(page)));
                builder.AddAttribute(22, CssScope);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void BuildCurrentPage(RenderTreeBuilder builder)
        {
            // With the default 15 pages: 0 intro, 1 setup, 2 prepare, 3 and 6 no-load, 4 and 7
            // touch, 5 backlash, 8 to 13 measurement, 14 finish.
            if (ShowPage == 0)
            {
                // Informational pages enable Continue on every render; the pages that report
                // readiness leave isContinueDisabled to their isNotReadyChanged callback.
                isContinueDisabled = false;
                builder.OpenComponent<ForceIntroduction>(23);
                builder.CloseComponent();
            }
            else if (ShowPage == 1)
            {
                isContinueDisabled = false;
                builder.OpenComponent<SetupComponent>(24);
                builder.CloseComponent();
            }
            else if (ShowPage == 2)
            {
                isContinueDisabled = false;
                builder.OpenComponent<PrepareProcess>(25);
                // The captured instance lets the steps overview button call ShowModal on it.
                builder.AddComponentReferenceCapture(26, value => PrepareProcessComponentRef = (PrepareProcess)value);
                builder.CloseComponent();
            }
            else if (ShowPage == 3 || ShowPage == 6)
            {
                isContinueDisabled = false;
                // Page 3 is the initial no-load step, which only zeroes the load offset on
                // Continue; page 6 zeroes it again and records the reference step.
                isInitial = ShowPage == 3;
                if (isInitial)
                {
                    onContinue = ResetOffset;
                }
                else
                {
                    onContinue = ReferenceStep;
                }
                builder.OpenComponent<ForceNoLoad>(27);
                builder.AddComponentParameter(28, "isInitial", isInitial);
                builder.CloseComponent();
            }
            else if (ShowPage == 4 || ShowPage == 7)
            {
                isInitial = ShowPage == 4;
                if (!isInitial)
                {
                    // Page 7 is the first measurement point, so the counter restarts here;
                    // Continue on this page records deflection 0 × 0.05 = 0 and moves the counter
                    // to 1.
                    activeMeasureStep = 0;
                    onContinue = MeasureStep;
                }
                else
                {
                    // The initial touch page has no action, and page 5 does not assign onContinue,
                    // so it stays null there too and Continue only advances.
                    onContinue = null;
                }
                builder.OpenComponent<TouchWorkpiece>(29);
                builder.AddComponentParameter(30, "Tool", ToolRepresentation);
                builder.AddComponentParameter(31, "isInitial", isInitial);
                // The child gets the current readiness and reports changes through ContinueAsync,
                // which feeds IsDisabled of the Continue button.
                builder.AddComponentParameter(32, "isNotReady", isContinueDisabled);
                builder.AddComponentParameter(33, "isNotReadyChanged", EventCallback.Factory.Create<bool>(this, ContinueAsync));
                builder.CloseComponent();
            }
            else if (ShowPage == 5)
            {
                builder.OpenComponent<EliminateBacklash>(34);
                builder.AddComponentParameter(35, "Tool", ToolRepresentation);
                // The target is the last measurement deflection: 6 steps × 0.05 = 0.3.
                builder.AddComponentParameter(36, "TargetDeflection", MeasureStepsCount * DeflectionStepSize);
                builder.AddComponentParameter(37, "isNotReady", isContinueDisabled);
                builder.AddComponentParameter(38, "isNotReadyChanged", EventCallback.Factory.Create<bool>(this, ContinueAsync));
                builder.CloseComponent();
            }
            else if (ShowPage >= PageCount - MeasureStepsCount - 1 && ShowPage < PageCount - 1)
            {
                onContinue = MeasureStep;
                builder.OpenComponent<Measurement>(39);
                builder.AddComponentParameter(40, "Tool", ToolRepresentation);
                builder.AddComponentParameter(41, "StepSize", DeflectionStepSize);
                // Step shows the counter value the next MeasureStep call will record, since
                // MeasureStep increments it only after adding the point.
                builder.AddComponentParameter(42, "Step", activeMeasureStep);
                builder.AddComponentParameter(43, "isNotReady", isContinueDisabled);
                builder.AddComponentParameter(44, "isNotReadyChanged", EventCallback.Factory.Create<bool>(this, ContinueAsync));
                builder.CloseComponent();
            }
            else if (ShowPage >= PageCount - 1)
            {
                // The Finish page hides both footer buttons; RedoCalibration turns them back on.
                isContinueShown = false;
                builder.OpenComponent<Finish>(45);
                builder.AddComponentParameter(46, "FinishEvent", EventCallback.Factory.Create(this, ExitEvent));
                builder.AddComponentParameter(47, "Tool", ToolRepresentation);
                builder.AddComponentParameter(48, "Calibrator", calibrator);
                // Finish receives the filled calibrator, while Redo returns to the reference step
                // and drops it so a new one is created.
                builder.AddComponentParameter(49, "Redo", EventCallback.Factory.Create(this, RedoCalibration));
                builder.CloseComponent();
            }
        }

        private void BuildButtons(RenderTreeBuilder builder)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "text-end");
            builder.AddAttribute(52, CssScope);

            // Only the prepare page offers the steps overview button, which opens the
            // PrepareProcess modal through the captured reference.
            if (ShowPage == 2)
            {
                builder.OpenComponent<Button>(53);
                builder.AddComponentParameter(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunShowModalOnPrepareProcess));
                builder.AddComponentParameter(55, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(56, "Icon", "format_list_numbered");
                builder.AddComponentParameter(57, "class", "me-1");
                builder.AddAttribute(58, "ChildContent", (RenderFragment)(content => content.AddContent(59, (string)R["DeflectionCalibration_ShowStepsOverview.Text"])));
                builder.CloseComponent();
            }

            if (isContinueShown)
            {
                builder.OpenComponent<Button_Verify>(60);
                builder.AddComponentParameter(61, "Position", Button_Verify.PopoverPosition.topCenter);
                // Confirming in the popover raises ExitEvent and leaves the wizard, discarding
                // progress; cancelling keeps the user on the page.
                builder.AddComponentParameter(62, "OnVerify", EventCallback.Factory.Create(this, (Func<Task>)(() => ExitEvent.InvokeAsync())));
                builder.AddComponentParameter(63, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(64, "ButtonTextCancel", (string)R["Button_Stay"]);
                builder.AddComponentParameter(65, "ButtonTextContinue", (string)R["Button_Discard"]);
                builder.AddComponentParameter(66, "Icon", "close");
                builder.AddComponentParameter(67, "IconCancel", "navigate_before");
                builder.AddComponentParameter(68, "IconContinue", "delete");
                builder.AddComponentParameter(69, "Title", (string)R["Navigate_Confirmation_Title"]);
                builder.AddComponentParameter(70, "Text", (string)R["Navigate_Confirmation_Text"]);
                builder.AddComponentParameter(71, "IsLeftMarginNeeded", true);
                builder.AddAttribute(72, "ChildContent", (RenderFragment)(content => content.AddContent(73, (string)R["Button_Cancel"])));
                builder.CloseComponent();
                builder.AddMarkupContent(74, "\r\n                    ");

                builder.OpenComponent<Button>(75);
                builder.AddComponentParameter(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
                builder.AddComponentParameter(77, "Color", ButtonColor.Primary);
                builder.AddComponentParameter(78, "Icon", "navigate_next");
                // Continue is blocked while the page reports not ready and while an onContinue
                // action is being awaited, so a step action cannot be started a second time
                // meanwhile.
                builder.AddComponentParameter(79, "IsDisabled", isContinueDisabled || isBusy);
                builder.AddComponentParameter(80, "IsLeftMarginNeeded", true);
                builder.AddComponentParameter(81, "IsWorking", isBusy);
                builder.AddAttribute(82, "ChildContent", (RenderFragment)(content => content.AddContent(83, (string)R["Button_Continue"])));
                builder.AddComponentReferenceCapture(84, value => continueButton = (Button)value);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        #endregion Rendering ##----------------------------------------------##

        #region Override ##--------------------------------------------------##

        /// <summary>
        /// Focus is attempted only after the first render, once the reference capture has run;
        /// later page changes do not refocus.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await FocusContinueButton();
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        private async Task FocusContinueButton()
        {
            // Skips focusing when the button was never rendered or exposes no element reference.
            if (continueButton?.ButtonElementRef.HasValue ?? false)
            {
                await continueButton.ButtonElementRef.Value.FocusAsync();
            }
        }


        /// <summary>
        /// Stores the child's not-ready flag for the Continue button and explicitly requests a
        /// re-render when it turns disabled.
        /// </summary>
        private async Task ContinueAsync(bool isNotReady)
        {
            isContinueDisabled = isNotReady;
            if (isContinueDisabled)
            {
                await InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// Number of Measurement pages; it also fixes the backlash target and which page indexes
        /// count as measurement pages.
        /// </summary>
        const int MeasureStepsCount = 6;
        /// <summary>
        /// Derived from the last listed page, so removing page 0 for Jalvono tools leaves it at 15.
        /// </summary>
        private int PageCount => PagesToShow[PagesToShow.Count - 1] + 1;

        PrepareProcess? PrepareProcessComponentRef { get; set; } = null;

        void RunShowModalOnPrepareProcess()
        {
            PrepareProcessComponentRef?.ShowModal();
        }

        void SetPage(int page)
        {
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Jalvono tools skip the intro: page 0 is dropped from the dots and the wizard starts
            // on setup. The check needs ShowPage 0, so later parameter updates do not move the
            // wizard; it relies on OnInitialized having set the tool first.
            if (ShowPage == 0 && ToolRepresentation is JalvonoRepresentation)
            {
                PagesToShow.Remove(0);
                ShowPage = 1;
            }
        }

        // Declare the ToolRepresentation variable
        IToolRepresentation? ToolRepresentation { get; set; } = null;

        /// <summary>
        /// Null when the current tool does not implement ILoadSource.
        /// </summary>
        private ILoadSource? loadSource => ToolRepresentation as ILoadSource;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Takes the tool at startup and follows later changes through OnToolChanged; Dispose
            // detaches that handler.
            ToolRepresentation = CurrentToolService.CurrentTool;
            CurrentToolService.CurrentToolChanged += OnToolChanged;
        }

        #endregion Override ##-----------------------------------------------##

        #region State ##--------------------------------------------------##

        #region Helper Functions ##--------------------------------------------------##

        private Task ResetOffset()
        {
            loadSource.ResetLoadOffset();
            return Task.CompletedTask;
        }

        private async Task ReferenceStep()
        {
            loadSource.ResetLoadOffset();
            // The offset is reset before the reference point is taken. The calibrator is created
            // only when none exists and is kept across the measure steps; RedoCalibration clears
            // it so the next reference step starts a new one.
            calibrator ??= loadSource.StartDeflectionCalibration(128, 50.0, 0.993);
            await calibrator.AddReferenceStepAsync();
            Log.Write(LogLevel.Trace, "Adding ReferenceStep, page: {0}", ShowPage);
        }

        private async Task MeasureStep()
        {
            // Deflection is the counter times the step size, e.g. step 3 gives 0.15; the counter
            // advances only after the step was added, so a failing call leaves it unchanged.
            await calibrator.AddMeasureStepAsync(activeMeasureStep * DeflectionStepSize);
            Log.Write(LogLevel.Trace, "Adding measure step: {0}", activeMeasureStep);
            activeMeasureStep += 1;
        }

        private void RedoCalibration()
        {
            isContinueShown = true;
            // Page 6 is the non-initial no-load page, whose Continue records a fresh reference
            // step.
            ShowPage = 6; // Redo at step ReferenceStep
            calibrator = null;
        }

        private async Task Continue()
        {
            // Disabled first so the button greys out at once, and again after the action for the
            // next page; pages needing no readiness report re-enable it while rendering. ShowPage
            // advances even when onContinue is null, but if the action throws the page does not
            // advance.
            isContinueDisabled = true;
            if (onContinue != null)
            {
                isBusy = true;
                await onContinue.Invoke();
                isContinueDisabled = true;
                isBusy = false;
            }
            ShowPage += 1;
        }

        private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
        {
            // Reads the tool from the service rather than the event args and re-renders via
            // InvokeAsyncWithCulture, so the feature check and child parameters see the new tool.
            ToolRepresentation = CurrentToolService.CurrentTool;
            InvokeAsyncWithCulture(StateHasChanged);
        }

        public override void Dispose()
        {
            // Unsubscribing keeps the tool service from calling back into this component after
            // disposal.
            ToolRepresentation = null;
            CurrentToolService.CurrentToolChanged -= OnToolChanged;
            base.Dispose();
        }
        #endregion Helper Functions ##-----------------------------------------------##

        #region Fields ##--------------------------------------------------##

        [Inject]
        private ICurrentToolService CurrentToolService { get; set; }

        private const string CssScope = "b-gwx9p7fqh7";

        /// <summary>
        /// Index of the current page; starts at 0 and only Continue, RedoCalibration and
        /// OnParametersSet change it.
        /// </summary>
        private int ShowPage;
        /// <summary>
        /// Pages 0 to 14 shown as dots; the last entry also defines PageCount.
        /// </summary>
        private List<int> PagesToShow = Enumerable.Range(0, 15).ToList();
        private bool isContinueDisabled = true;  // Bound to continue button
        private bool isContinueShown = true;

        private bool isInitial;   // Initial calibration or adjusting a existing calibration
        private bool isBusy = false;     // Button busy

        private int activeMeasureStep = 0;
        private DeflectionCalibrator? calibrator = null;

        /// <summary>
        /// Deflection between consecutive measurement points.
        /// </summary>
        private double DeflectionStepSize = 0.05;

        /// <summary>
        /// Action that Continue awaits before advancing, assigned by the current page's render
        /// branch.
        /// </summary>
        private Func<Task>? onContinue = null;     // depend if it is the first point
        #endregion Fields ##-----------------------------------------------##
        #endregion State ##-----------------------------------------------##

    }

}
