/*
 * Shows the reference recordings for the current tool's serial number and lets the user pick one
 * as the baseline for comparison. On initialization it sets up the parent multipage's footer and
 * reads the serial number from the tool-check module to filter the list. After rendering it clears
 * any earlier reference, deactivates the tool-check level and sets the LED to white. Picking a
 * recording loads its data model from file, passes it to the module as the reference, enables
 * close verification again and moves to the next page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public class ToolStatusCheckerPage_ComparisonSelection : SubscribingComponent
    {
        #region Parameters

        [CascadingParameter] public Multipage Parent { get; set; }
        private bool IsCompareModeActive { get; set; }
        #endregion Parameters

        #region Injections

        [Inject] private ICurrentToolService CurrentToolService { get; set; }
        [Inject] private ToolCheckModule ToolCheck { get; set; }

        #endregion Injections

        #region Components

        private ReportListModal ReportModal;

        #endregion Components

        #region Fields

        /// <summary>
        /// Set once in OnInitialized from the tool-check module and handed to the list as its
        /// filter; no shown code changes it afterwards.
        /// </summary>
        private string SerialNoFilter;

        #endregion Fields

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ReportList>(0);
            builder.AddComponentParameter(1, "CssClass", "mt-3");
            // Routes the list's selection to OnSelect, which does the loading and page change.
            builder.AddComponentParameter(2, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, OnSelect));
            builder.AddComponentParameter(3, "IsToolCheckModeActive", true);
            // Limits the list to reference recordings, so the user can only choose a baseline
            // here.
            builder.AddComponentParameter(4, "IsOnlyReference", true);
            builder.AddComponentParameter(5, "SerialNoFilter", SerialNoFilter);
            builder.CloseComponent();
        }

        #endregion Rendering

        #region Methods

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The footer is shown, but the Next button is hidden, which leaves a selection in the
            // list as the way forward. Close verification stays off until a reference is loaded.
            Parent?.FooterShow();
            Parent?.ButtonNextHide();
            Parent?.ButtonNextEnable();
            Parent?.VerifyCloseDisable();

            (string toolName, string serialNo) toolNameAndSerialNo = ToolCheck.GetToolNameAndSerialNo();
            SerialNoFilter = toolNameAndSerialNo.serialNo;
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            // Runs after every render, not only the first, so these three steps repeat on each
            // re-render of this page.
            base.OnAfterRender(firstRender);

            // The reference is cleared before the level is deactivated and the LED changed.
            ToolCheck.ResetReference();
            await ToolCheck.DeactivateToolCheckLevelAsync();
            await ToolCheck.SetLedColorAsync(ColorName.White, 1);
        }

        private async void OnSelect(RecordingIndex recordingIndex)
        {
            // A null selection does nothing: the page stays put and close verification stays off.
            if (recordingIndex != null)
            {
                BrameNiaDataModel selectedReferenceDataModel =
                    await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);

                // If the file read yields null, no reference is set and the page does not advance.
                if (selectedReferenceDataModel != null)
                {
                    ToolCheck?.SetReferenceDataModel(selectedReferenceDataModel);
                    // Close verification is enabled only once a reference is in place, just before
                    // the move to the next page.
                    Parent?.VerifyCloseEnable();
                    Parent?.GoToNext();
                }
            }
        }

        #endregion Methods
    }
}
