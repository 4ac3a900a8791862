/*
 * Serves the /toolStatusChecker page, which needs a connection and offers two buttons: one for
 * recording a new reference and one for comparing against a stored one. Each button fills
 * ComponentList with an ordered list of step component types and opens a fullscreen modal that
 * hosts a Multipage wizard over that list. The injected ToolCheck module holds the measurement
 * state that the steps share. The modal's ExitEvent and the wizard's restart button both end in
 * OnModalClose, which drops the list, stops the check and disposes the current measurement.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    [Route("/toolStatusChecker")]
    public class ToolStatusCheckerPage : SubscribingComponent
    {
        #region Injections

        /// <summary>
        /// Shared tool-check state; every call on it below is null-conditional, so a missing module
        /// turns those calls into no-ops.
        /// </summary>
        [Inject] private ToolCheckModule ToolCheck { get; set; }

        #endregion Injections

        #region Components

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree, so it is null until the first
        /// render completes.
        /// </summary>
        private ModalGeneric Modal;

        #endregion Components

        #region Lists

        /// <summary>
        /// Step list handed to Multipage; null until a button is clicked and set back to null when
        /// the modal closes.
        /// </summary>
        private List<MultipageComponent> ComponentList;

        #endregion Lists

        #region Rendering

        /// <summary>
        /// Sequence numbers identify frames for Blazor's diffing, so keep them constant, unique and
        /// ascending when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConnectionRequired>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(page =>
            {
                page.OpenComponent<Tile>(2);
                page.AddComponentParameter(3, "Title", (string)R["PageTitle_ToolCheck"]);
                page.AddComponentParameter(4, "CssClass", "grs-1 gre-end gcs-1 gce-end");
                page.AddComponentParameter(5, "InfoURL", "toolcheck/newOrCompare");
                page.AddAttribute(6, "ChildContent", (RenderFragment)(tile =>
                {
                    tile.OpenElement(7, "div");
                    tile.AddAttribute(8, "class", "d-grid buttonContainer w-100 h-100");
                    tile.AddAttribute(9, "b-3jatuv6vtf");

                    tile.OpenElement(10, "div");
                    tile.AddAttribute(11, "class", "button rounded text-muted");
                    // Starts the new-reference flow.
                    tile.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InitiateNew));
                    tile.AddAttribute(13, "b-3jatuv6vtf");
                    tile.AddMarkupContent(14, "<span class=\"material-icons md-48 text-primary d-grid\" b-3jatuv6vtf>add</span>\n                ");
                    tile.OpenElement(15, "h5");
                    tile.AddAttribute(16, "b-3jatuv6vtf");
                    tile.AddContent(17, (string)R["Common_NewReference"]);
                    tile.CloseElement();
                    tile.CloseElement();

                    tile.AddMarkupContent(18, "\n\n            ");

                    tile.OpenElement(19, "div");
                    tile.AddAttribute(20, "class", "button rounded text-muted");
                    // Starts the compare flow.
                    tile.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InitiateCompare));
                    tile.AddAttribute(22, "b-3jatuv6vtf");
                    tile.AddMarkupContent(23, "<span class=\"material-icons md-48 text-primary d-grid\" b-3jatuv6vtf>compare_arrows</span>\n                ");
                    tile.OpenElement(24, "h5");
                    tile.AddAttribute(25, "b-3jatuv6vtf");
                    tile.AddContent(26, (string)R["Common_Compare"]);
                    tile.CloseElement();
                    tile.CloseElement();

                    tile.CloseElement();
                }));
                page.CloseComponent();

                page.AddMarkupContent(27, "\n\n    ");

                page.OpenComponent<ModalGeneric>(28);
                // Light dismiss is off and the modal's own buttons are hidden, so the wizard's
                // restart button or ExitEvent are the ways out.
                page.AddComponentParameter(29, "IsLightDismissEnabled", false);
                page.AddComponentParameter(30, "IsCloseButtonHidden", true);
                page.AddComponentParameter(31, "IsCancelButtonHidden", true);
                page.AddComponentParameter(32, "IsVerifyButtonHidden", true);
                page.AddComponentParameter(33, "IsModalBodyNotUsed", false);
                page.AddComponentParameter(34, "ExitEvent", EventCallback.Factory.Create<bool>(this, OnModalClose));
                page.AddComponentParameter(35, "ModalSize", ModalSize.Fullscreen);
                page.AddComponentParameter(36, "CssClass", "fullscreenspacer");
                page.AddAttribute(37, "ChildContent", (RenderFragment)(modal =>
                {
                    modal.OpenComponent<Multipage>(38);
                    // After a click handler assigns a new list, the re-render passes that list to
                    // the wizard.
                    modal.AddComponentParameter(39, "ComponentList", ComponentList);
                    modal.AddComponentParameter(40, "OnReset", EventCallback.Factory.Create(this, OnReset));
                    // Restart is hidden on the first step and otherwise shown as a close button
                    // whose click invokes OnReset.
                    modal.AddComponentParameter(41, "IsRestartButtonHiddenOnFirstPage", true);
                    modal.AddComponentParameter(42, "RestartButtonIcon", "close");
                    modal.AddComponentParameter(43, "RestartButtonText", (string)R["Button_Close"]);
                    modal.CloseComponent();
                }));
                page.AddComponentReferenceCapture(44, value => Modal = (ModalGeneric)value);
                page.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion Rendering

        #region Methods
        /// <summary>
        /// Loads a recording from the index entry's path and makes it the module's reference model;
        /// a null read leaves the current reference unchanged.
        /// </summary>
        private async void OnReferenceSelectedForCompareEvent(RecordingIndex recordingIndex)
        {
            BrameNiaDataModel selectedReferenceDataModel = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);

            if (selectedReferenceDataModel != null)
            {
                ToolCheck?.SetReferenceDataModel(selectedReferenceDataModel);
            }
        }
        protected override Task OnInitializedAsync()
        {
            ToolCheck?.SetToPrimaryColor();

            return base.OnInitializedAsync();
        }

        private void InitiateNew()
        {
            // Clears any earlier measurement and starts fresh metadata before the first step runs.
            ToolCheck?.DisposeCurrentMeasurement();
            ToolCheck?.InitiateMetadata();

            // Five steps in order: metadata, level, temperature, measurement, then saving the
            // status.
            ComponentList = new List<MultipageComponent>()
            {
                new MultipageComponent(typeof(ToolStatusCheckerPage_MetadataInput)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Level)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Temperature)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Measure)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_SaveStatus)),
            };

            Modal?.Activate();
        }

        private void InitiateCompare()
        {

            // Unlike InitiateNew, this neither disposes the measurement nor initiates metadata; it
            // begins with choosing the reference and ends with a simple result page instead of
            // saving.
            ComponentList = new List<MultipageComponent>()
            {
                new MultipageComponent(typeof(ToolStatusCheckerPage_ComparisonSelection)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_MetadataInput)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Level)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Temperature)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Measure)),
                new MultipageComponent(typeof(ToolStatusCheckerPage_Result_Simple)),
            };

            Modal?.Activate();
        }

        private void OnReset()
        {
            Modal?.Close();
            // Runs the same cleanup as the modal's ExitEvent, so closing from the wizard also
            // stops the check and frees the measurement.
            OnModalClose();
        }

        private void OnModalClose()
        {
            // The next button click must assign a new list before the wizard can be shown again.
            ComponentList = null;
            // The check is stopped before the measurement it writes to is disposed.
            ToolCheck?.StopToolCheckAsync();
            ToolCheck?.DisposeCurrentMeasurement();
        }

        #endregion Methods
    }
}
