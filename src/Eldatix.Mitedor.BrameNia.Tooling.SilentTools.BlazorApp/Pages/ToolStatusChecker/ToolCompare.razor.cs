/*
 * Serves a page where the user picks two recordings and compares their tool-status measurements
 * side by side. Each "Select comparitor" button opens its own report-list modal. Choosing a
 * recording there runs the matching handler, which reads the cut file, builds a
 * ToolStatusMeasurement into the left or right field and records the file's short name. The
 * handler then closes the modal and re-renders. The result view appears only once both sides hold
 * a measurement, and two toggles control whether it shows graphs and verbose detail.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using System;
using static Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck.ToolStatusMeasurement;
using RecordingIndex = Eldatix.Mitedor.BrameNia.ClientBackend.Recording.RecordingIndex;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Reached at /toolCompare. All state lives in the fields below and is kept only for the life
    /// of this component instance.
    /// </summary>
    [Route("/toolCompare")]
    public class ToolCompare : SubscribingComponent
    {
        [Inject]
        private ToolCheckModule ToolCheck { get; set; }

        /// <summary>
        /// Label text shown under each button. It stays empty until a recording is chosen for that
        /// side, after which it holds the cut file's short name.
        /// </summary>
        private string selectedMeasurementLeft = string.Empty;
        private string selectedMeasurementRight = string.Empty;

        /// <summary>
        /// Filled by the reference captures at the end of the render tree. They are null until the
        /// first render has run, which is why the button handlers and selection handlers reach them
        /// through ?.
        /// </summary>
        private ReportListModal ReportModalLeft;
        private ReportListModal ReportModalRight;

        /// <summary>
        /// Set only by the two selection handlers. Choosing again on one side replaces that side's
        /// measurement and leaves the other side alone.
        /// </summary>
        private ToolStatusMeasurement MeasurementLeft;
        private ToolStatusMeasurement MeasurementRight;

        /// <summary>
        /// Graphs start switched on and verbose mode starts off. The verbose toggle is disabled
        /// whenever graphs are off.
        /// </summary>
        private bool isMeasurementGraphsActive = true;
        private bool isGraphVerbose;
        /// <summary>
        /// Lays out a tile holding a three-part control row and a result area under a rule. The two
        /// modals sit after the tile, outside its content.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
#pragma warning disable 1998 // Disable "This async method lacks 'await' operators and will run synchronously" warning
            __builder.OpenComponent<Tile>(0);
            __builder.AddComponentParameter(1, "Title", (string)base.R["Tool Compare*"]);
            __builder.AddComponentParameter(2, "CssClass", "grs-1 gre-end gcs-1 gce-end");
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "d-grid compareContainer h-100");
                __builder2.AddAttribute(6, "b-9ywyi2fdit");
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "buttonContainer");
                __builder2.AddAttribute(9, "b-9ywyi2fdit");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "d-grid align-content-center justify-items-center text-center");
                __builder2.AddAttribute(12, "b-9ywyi2fdit");
                __builder2.OpenComponent<Button>(13);
                __builder2.AddComponentParameter(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {
                    // Opens the left modal. The ?. makes a click before the reference is captured
                    // do nothing.
                    ReportModalLeft?.Activate();
                }));
                __builder2.AddComponentParameter(15, "Icon", "add");
                __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(17, "Select comparitor");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(18, "\n                ");
                __builder2.OpenElement(19, "span");
                __builder2.AddAttribute(20, "class", "small text-muted mt-1");
                __builder2.AddAttribute(21, "b-9ywyi2fdit");
                // Shows which recording the left side currently uses.
                __builder2.AddContent(22, selectedMeasurementLeft);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\n            ");
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "doNotRemove d-grid justify-self-center align-items-center");
                __builder2.AddAttribute(26, "b-9ywyi2fdit");
                __builder2.OpenComponent<InputToggle>(27);
                __builder2.AddComponentParameter(28, "IsActive", isMeasurementGraphsActive);
                // Flips the flag. Because the callback is created with this component as receiver,
                // Blazor re-renders the component after the handler, so the result view gets the
                // new value.
                __builder2.AddComponentParameter(29, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => isMeasurementGraphsActive = !isMeasurementGraphsActive));
                __builder2.AddComponentParameter(30, "TextStart", "Measurements");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(31, "\n                ");
                __builder2.OpenComponent<InputToggle>(32);
                __builder2.AddComponentParameter(33, "IsActive", isGraphVerbose);
                // Verbose mode is greyed out while graphs are off. The isGraphVerbose value itself
                // is kept, so turning graphs back on restores the previous verbose choice.
                __builder2.AddComponentParameter(34, "IsDisabled", !isMeasurementGraphsActive);
                __builder2.AddComponentParameter(35, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => isGraphVerbose = !isGraphVerbose));
                __builder2.AddComponentParameter(36, "TextStart", "Verbose mode");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(37, "\n            ");
                __builder2.OpenElement(38, "div");
                __builder2.AddAttribute(39, "class", "align-self-center text-center");
                __builder2.AddAttribute(40, "b-9ywyi2fdit");
                __builder2.OpenComponent<ToolStatusChecker_DeveloperSettings>(41);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(42, "\n            ");
                __builder2.OpenElement(43, "div");
                __builder2.AddAttribute(44, "class", "d-grid align-content-center justify-items-center text-center");
                __builder2.AddAttribute(45, "b-9ywyi2fdit");
                __builder2.OpenComponent<Button>(46);
                __builder2.AddComponentParameter(47, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {
                    // Mirrors the left button for the right modal.
                    ReportModalRight?.Activate();
                }));
                __builder2.AddComponentParameter(48, "Icon", "add");
                __builder2.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(50, "Select comparitor");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(51, "\n                ");
                __builder2.OpenElement(52, "span");
                __builder2.AddAttribute(53, "class", "small text-muted mt-1");
                __builder2.AddAttribute(54, "b-9ywyi2fdit");
                __builder2.AddContent(55, selectedMeasurementRight);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(56, "\n        <hr b-9ywyi2fdit>\n        ");
                __builder2.OpenElement(57, "div");
                __builder2.AddAttribute(58, "b-9ywyi2fdit");
                // Both sides must be chosen. For example, after picking only a left recording, the
                // area under the rule stays empty until a right one is picked too.
                if (MeasurementLeft != null && MeasurementRight != null)
                {
                    __builder2.OpenComponent<ToolStatusCheckerPage_Result>(59);
                    // The left choice is passed as the reference and the right choice as the
                    // measurement compared against it. Swapping the two selections swaps these
                    // roles.
                    __builder2.AddComponentParameter(60, "Reference", MeasurementLeft);
                    __builder2.AddComponentParameter(61, "SelectedComparisonMeasurement", MeasurementRight);
                    __builder2.AddComponentParameter(62, "IsGraphsActive", isMeasurementGraphsActive);
                    __builder2.AddComponentParameter(63, "IsVerboseModeActive", isGraphVerbose);
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(64, "\n\n");
            // The left modal's OnSelect runs the left handler with the chosen RecordingIndex.
            __builder.OpenComponent<ReportListModal>(65);
            __builder.AddComponentParameter(66, "OnSelect", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Eldatix.Mitedor.BrameNia.ClientBackend.Recording.RecordingIndex>(this, OnReferenceSelectedForCompareLeftEvent));
            // Both modals get identical flags, so they differ only in which handler OnSelect calls
            // and which field captures them.
            __builder.AddComponentParameter(67, "IsToolCheckModeActive", true);
            __builder.AddComponentParameter(68, "IsOnlyReference", false);
            // Stores the rendered modal so the button and the handler can activate and deactivate
            // it.
            __builder.AddComponentReferenceCapture(69, (__value) => {
                ReportModalLeft = (ReportListModal)__value;
            });
            __builder.CloseComponent();
            __builder.AddMarkupContent(70, "\n");
            __builder.OpenComponent<ReportListModal>(71);
            // Routes the right modal's choice to the right handler, leaving the left side
            // untouched.
            __builder.AddComponentParameter(72, "OnSelect", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Eldatix.Mitedor.BrameNia.ClientBackend.Recording.RecordingIndex>(this, OnReferenceSelectedForCompareRightEvent));
            __builder.AddComponentParameter(73, "IsToolCheckModeActive", true);
            __builder.AddComponentParameter(74, "IsOnlyReference", false);
            __builder.AddComponentReferenceCapture(75, (__value) => {
                ReportModalRight = (ReportListModal)__value;
            });
            __builder.CloseComponent();
#pragma warning restore 1998
        }

        /// <summary>
        /// Adds nothing beyond the base initialisation.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// Handles a choice from the left modal. It loads the recording, derives its measurement,
        /// updates the label, closes the modal and finally re-renders.
        /// </summary>
        private async void OnReferenceSelectedForCompareLeftEvent(RecordingIndex recordingIndex)
        {
            // Reads the whole cut file at the index's path before anything is computed from it.
            var cuttingData = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);


            // The measurement is derived from the loaded cutting data. The field is replaced only
            // after this await completes.
            MeasurementLeft = await ToolCheckDataModelOperations.GetToolCheckAsync(cuttingData);

            // The label is set after the measurement, so both show up together in the next render.
            selectedMeasurementLeft = cuttingData.ShortFileName;

            // Closes the left modal once the data is ready.
            ReportModalLeft?.Deactivate();

            // Re-renders through InvokeAsyncWithCulture with StateHasChanged. This is what makes
            // the new measurement and label appear, and it can bring the result view into the page
            // once the right side is also set.
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Same steps as the left handler, but it writes MeasurementRight and
        /// selectedMeasurementRight and closes the right modal.
        /// </summary>
        private async void OnReferenceSelectedForCompareRightEvent(RecordingIndex recordingIndex)
        {
            // Loads the chosen recording's cut file from its path.
            var cuttingData = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);

            MeasurementRight = await ToolCheckDataModelOperations.GetToolCheckAsync(cuttingData);

            selectedMeasurementRight = cuttingData.ShortFileName;

            // Closes the right modal before the page re-renders with the new comparison.
            ReportModalRight?.Deactivate();

            await InvokeAsyncWithCulture(StateHasChanged);
        }
    }
}
