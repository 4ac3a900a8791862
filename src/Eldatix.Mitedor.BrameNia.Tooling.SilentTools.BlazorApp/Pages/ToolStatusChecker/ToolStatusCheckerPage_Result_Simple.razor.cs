/*
 * Shows the result of a tool status check by comparing the module's current measurement with the
 * selected comparison measurement. After the first render it copies both measurements from the
 * injected ToolCheckModule and runs the comparison in the background. The comparison stores the X
 * and Y deviations, sets a tolerance flag from their average, and builds one two-series graph per
 * axis from the impulse medians before re-rendering. Closing the parent Multipage is disabled on
 * init and re-enabled on dispose, where the module's measurement, reference and check mode are
 * also cleared.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public partial class ToolStatusCheckerPage_Result_Simple : SubscribingComponent
    {
        #region Inject
        [Inject]
        public ToolCheckModule ToolCheck { get; set; }

        [Inject]
        public ClientBackend.ICurrentToolService CurrentToolService { get; set; }

        [Inject]
        public ClientBackend.Notifications.INotificationService NotificationService { get; set; }
        #endregion
        #region CascadingParameter
        [CascadingParameter]
        public Multipage Parent { get; set; }
        #endregion

        #region Parameters
        [Parameter]
        public ToolStatusMeasurement Reference { get; set; }

        [Parameter]
        public ToolStatusMeasurement SelectedComparisonMeasurement { get; set; }

        [Parameter]
        public bool IsGraphsActive { get; set; } = ToolCheckSettings.IsVerboseModeActiveOnResultPage;

        [Parameter]
        public bool IsVerboseModeActive { get; set; }
        #endregion

        public ResampledLineData GraphReferenceX { get; set; }

        public ResampledLineData GraphReferenceY { get; set; }

        private bool IsWithinTolerance { get; set; }

        private bool IsFinishedLoading { get; set; }

        protected override void OnInitialized()
        {
            Parent?.VerifyCloseDisable();

            base.OnInitialized();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only once. Passed Reference and SelectedComparisonMeasurement values are
            // replaced by the module's own measurements whenever both exist.
            if (firstRender && ToolCheck != null && ToolCheck.SelectedComparisonMeasurement != null && ToolCheck.CurrentMeasurement != null)
            {
                Reference = ToolCheck.CurrentMeasurement;
                SelectedComparisonMeasurement = ToolCheck.SelectedComparisonMeasurement;

                // Not awaited, so the first render finishes at once and results appear later
                // through the re-render inside Compare.
                _ = CompareReferenceWithSelected();
            }

            return base.OnAfterRenderAsync(firstRender);
        }

        double? ResultX { get; set; }
        double? ResultY { get; set; }

        async Task CompareReferenceWithSelected()
        {
            if (Reference != null && SelectedComparisonMeasurement != null)
            {
                await Compare(Reference, SelectedComparisonMeasurement);
            }
        }

        async Task Compare(ToolStatusMeasurement reference, ToolStatusMeasurement comparison)
        {
            if (reference != null && comparison != null)
            {
                // Calc and set deviation vaules
                (double DeviationX, double DeviationY) = reference.CalculateDeviationValue(comparison);
                ResultX = DeviationX;
                ResultY = DeviationY;
                // Both values were just assigned, so the average is never null here; e.g.
                // deviations 0.8 and 0.6 give 0.7.
                double? avg = (ResultX + ResultY) / 2;
                double capabilityIndex = ToolCheckSettings.ResultAcceptanceThreshold;
                // With a threshold of 0.5, an average of 0.7 counts as within tolerance. Only a
                // value strictly above the threshold passes, and nothing here sets the flag back
                // to false.
                if (avg > capabilityIndex)
                {
                    IsWithinTolerance = true;
                }

                // Prepare resampled line data for graphs
                DataseriesMetadata[] sm = new DataseriesMetadata[]
                {
                    new DataseriesMetadata(0, "Reference", new ReportColor(255, 255, 255, 1), null),
                    new DataseriesMetadata(1, "New measurement", IsWithinTolerance ? new ReportColor(13, 235, 13, 1) : new ReportColor(255, 169, 67, 1), null),
                };

                Tuple<double[], double[], double[]> refImpulse = reference.ImpulseMedian();
                Tuple<double[], double[], double[]> compareImpulse = comparison.ImpulseMedian();

                // Both arrays are sized from the reference impulse. The comparison's Item2 and
                // Item3 must be at least as long, or the loop throws IndexOutOfRangeException.
                ResampledPoint[] rpX = new ResampledPoint[refImpulse.Item2.Length];
                ResampledPoint[] rpY = new ResampledPoint[refImpulse.Item3.Length];

                for (int i = 0; i < rpX.Length; i++)
                {
                    // The sample index is used as the time in milliseconds, so point 3 sits at 3
                    // ms. Slot 0 holds the reference and slot 1 the comparison, matching metadata
                    // ids 0 and 1.
                    rpX[i] = new ResampledPoint(TimeSpan.FromMilliseconds(i), 2);
                    rpX[i].Data[0] = refImpulse.Item2[i];
                    rpX[i].Data[1] = compareImpulse.Item2[i];

                    rpY[i] = new ResampledPoint(TimeSpan.FromMilliseconds(i), 2);
                    rpY[i].Data[0] = refImpulse.Item3[i];
                    rpY[i].Data[1] = compareImpulse.Item3[i];
                }

                GraphReferenceX = new ResampledLineData(rpX, sm);
                GraphReferenceY = new ResampledLineData(rpY, sm);

                // Set before the re-render so the page switches from loading to the graphs in the
                // same pass.
                IsFinishedLoading = true;
                // Compare runs outside the render cycle, so the state change is marshalled back
                // through this helper.
                await InvokeAsyncWithCulture(StateHasChanged);

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Tool check deviation: {0}, {1}", DeviationX, DeviationY);
                }
            }
        }

        /// <summary>
        /// Resets the module whenever the page is left, including exits that bypass the normal tool
        /// check flow.
        /// </summary>
        public override void Dispose()
        {
            if (ToolCheck != null)
            {
                ToolCheck?.DisposeCurrentMeasurement();
                ToolCheck?.ResetReference();
                // Stopping is started but not awaited, so disposal continues immediately.
                _ = ToolCheck?.StopToolCheckAsync(false); // Disable the measurement mode when we return to the main page without going through normal Tool check flows
            }

            #region Enable multipage nav
            // Pairs with VerifyCloseDisable in OnInitialized, restoring multipage navigation.
            Parent?.VerifyCloseEnable();
            #endregion

            base.Dispose();
        }
    }
}
