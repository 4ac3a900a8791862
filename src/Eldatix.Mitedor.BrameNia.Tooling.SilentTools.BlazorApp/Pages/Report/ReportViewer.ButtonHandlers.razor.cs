/*
 * Handles the report viewer's toggle buttons. Each handler marks its toggle as busy, asks the
 * imported JavaScript module to flip a named state, and stores the returned bool as the new state.
 * It then clears the busy flag and requests a redraw. The three view-wide toggles also write the
 * result into the session settings and save them, so the choice is restored on the next parameter
 * set. The per-series toggle instead re-clamps the zoom factor. While module is still null, no
 * JavaScript call or save happens.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
    {
        /// <summary>
        /// try/finally makes sure the busy flag is cleared and the view redrawn even when the
        /// JavaScript call throws; in that case IsActive keeps its previous value.
        /// </summary>
        private async void OnActiveStateButtonClickedHandler(ReportDataSerie dataserie)
        {
            if (module is not null)
            {
                // Disable the toggle for input until the operation has finished
                dataserie.IsBusyToggling = true;

                // Toggle - Graph visibility is determined by javascript.

                try
                {
                    // JavaScript keeps the actual toggle state and returns it, so the C# side
                    // takes that value instead of negating IsActive locally, and the two cannot
                    // drift apart.
                    dataserie.IsActive = await module.InvokeAsync<bool>("ActiveStates.toggle", ReportViewer.GetDataSeriesKey(dataserie));
                }
                finally
                {
                    // Toggle enabled state of component input and redraw
                    dataserie.IsBusyToggling = false;
                    // As some axes might have disappered, we need to update the valid zoom factors.
                    ClampZoomFactorToActiveSeries();
                    await InvokeAsyncWithCulture(StateHasChanged);
                }
            }
        }

        private async void OnScaleGraphsIndividuallyButtonClickedHandler()
        {

            // The busy flag is set before the null check, so without a module the handler still
            // sets and clears it and re-renders with the state unchanged.
            isScaleGraphsIndividuallyToggling = true;

            if (module is not null)
            {
                isScaleGraphsIndividuallyActive = await module.InvokeAsync<bool>("ToggleManager.toggle", "scaleIndividually");
                // Persisting right after the toggle matters because OnParametersSetAsync reloads
                // these flags from the session settings on every parameter set; an unsaved value
                // would be overwritten.
                sessionService.SessionSettings.ReportIsScaleGraphsIndividually = isScaleGraphsIndividuallyActive;
                await sessionService.SaveAsync();
            }

            // Toggle enabled state of component input and redraw
            isScaleGraphsIndividuallyToggling = false;
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        private async void OnScaleToActiveAreaButtonClickedHandler()
        {

            isScaleToActiveAreaToggling = true;

            if (module is not null)
            {
                isScaleToActiveAreaActive = await module.InvokeAsync<bool>("ToggleManager.toggle", "autoScaleToActiveArea");
                // Same pattern as the individual-scaling toggle, keyed "autoScaleToActiveArea" on
                // the JavaScript side and ReportIsScaleToActiveArea in the session.
                sessionService.SessionSettings.ReportIsScaleToActiveArea = isScaleToActiveAreaActive;
                await sessionService.SaveAsync();
            }

            // Toggle enabled state of component input and redraw
            isScaleToActiveAreaToggling = false;
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        private async void OnShowReferenceButtonClickedHandler()
        {

            isShowReferenceToggling = true;

            if (module is not null)
            {
                // Same pattern again for the reference overlay, keyed "showReference".
                showReference = await module.InvokeAsync<bool>("ToggleManager.toggle", "showReference");
                sessionService.SessionSettings.ReportShowReference = showReference;
                await sessionService.SaveAsync();
            }

            // Toggle enabled state of component input and redraw
            isShowReferenceToggling = false;
            await InvokeAsyncWithCulture(StateHasChanged);
        }
    }
}
