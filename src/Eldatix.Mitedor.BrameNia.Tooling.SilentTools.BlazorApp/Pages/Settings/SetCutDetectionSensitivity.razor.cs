/*
 * Renders a settings tile that shows the tool's cut detection sensitivity as a percentage, and a
 * modal with a range slider for editing it. Once Tool reports ready, OnParametersSet reads the
 * current value and subscribes to three streams: the stored sensitivity, the streaming in-cut
 * certainty and the streaming in-cut flag. Opening the editor copies the stored value into a
 * separate edit field, and the slider changes only that copy. Saving hands the copy to the tool.
 * Certainty updates drive a live preview of whether the edited sensitivity would count as in cut.
 */
using System;
using System.Globalization;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public class SetCutDetectionSensitivity : Blazor.Components.SubscribingComponent, IDisposable
    {
        /// <summary>
        /// CSS isolation attribute added to every element so scoped styles apply; the same token is
        /// hard-coded inside the raw markup strings, so both must change together.
        /// </summary>
        private const string CssScope = "b-lkl824yals";

        [Parameter]
        public ClientBackend.ISetCutDetectionSensitivity Tool { get; set; }
        [Parameter]
        public bool IsReadOnly { get; set; }
        private Blazor.Components.Modal.ModalGeneric SetCutDetectionSensitivityModal { get; set; }
        private CancellationTokenSource CancellationTokenSource = new();
        /// <summary>
        /// Working copy bound to the slider; it differs from CutDetectionSensitivity until saved
        /// and also scales the certainty preview.
        /// </summary>
        private double EditCutDetectionSensitivity { get; set; }
        /// <summary>
        /// Last value received from the tool, shown on the tile; it stays at 0 until Tool is ready.
        /// </summary>
        private double CutDetectionSensitivity { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Blazor.Components.Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-settings-CutDetectionSensitivity");
            builder.AddComponentParameter(2, "Title", (string)R["Settings_WidgetCutSensitivity.Title"]);
            // With IsReadOnly set the callback wraps a null delegate, so the tile's edit event
            // does nothing.
            builder.AddComponentParameter(3, "EditEvent", EventCallback.Factory.Create(this, IsReadOnly ? null : (Action)ActivateEdit));
            builder.AddComponentParameter(4, "InfoURL", "settings/cutdetectionsensitivity");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)TileContent);
            builder.CloseComponent();

            builder.AddMarkupContent(6, "\r\n\r\n");

            builder.OpenComponent<Blazor.Components.Modal.ModalGeneric>(7);
            builder.AddComponentParameter(8, "ExitEvent", EventCallback.Factory.Create<bool>(this, SetCutDetectionSensitivityModalResponse));
            builder.AddComponentParameter(9, "TextButtonCancel", (string)R["Button_Cancel"]);
            builder.AddComponentParameter(10, "TextButtonVerify", (string)R["Button_Save"]);
            builder.AddComponentParameter(11, "IconButtonCancel", "close");
            builder.AddComponentParameter(12, "IconButtonVerify", "save");
            builder.AddComponentParameter(13, "ModalSize", Blazor.Components.Modal.ModalSize.Large);
            builder.AddComponentParameter(14, "TextTitle", (string)R["Settings_WidgetCutSensitivity.Title"]);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)ModalContent);
            // Captures the rendered modal so ActivateEdit can open it; the reference is null
            // before the first render, hence the null-conditional call there.
            builder.AddComponentReferenceCapture(16, component => SetCutDetectionSensitivityModal = (Blazor.Components.Modal.ModalGeneric)component);
            builder.CloseComponent();
        }

        private void TileContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "card-body d-grid place-items-center scrollable");
            builder.AddAttribute(22, CssScope);

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "text-center");
            builder.AddAttribute(25, CssScope);

            builder.OpenElement(26, "h3");
            builder.AddAttribute(27, "class");
            builder.AddAttribute(28, CssScope);
            // The value is stored as a fraction and shown as a percent with one decimal in the
            // current culture, e.g. 0.25 becomes "25.0".
            builder.AddContent(29, (CutDetectionSensitivity * 100d).ToString("N1"));
            builder.AddMarkupContent(30, "<span class=\"sml-unit\" b-lkl824yals> %</span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void ModalContent(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(40, "<div class=\"my-3\" b-lkl824yals></div>\r\n    ");

            builder.OpenElement(41, "h3");
            builder.AddAttribute(42, "class", "my-3 text-center");
            builder.AddAttribute(43, CssScope);
            builder.AddContent(44, (EditCutDetectionSensitivity * 100d).ToString("N1"));
            builder.AddMarkupContent(45, "<span class=\"sml-unit\" b-lkl824yals> %</span>");
            builder.CloseElement();

            builder.AddMarkupContent(46, "\r\n    ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "grid text-center text-muted");
            builder.AddAttribute(49, CssScope);

            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "g-col-2 text-break");
            builder.AddAttribute(52, CssScope);
            builder.AddContent(53, (string)R["CutDetection_LessSensitive"]);
            builder.CloseElement();

            builder.AddMarkupContent(54, "\r\n        ");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "g-col-8");
            builder.AddAttribute(57, CssScope);
            builder.OpenElement(58, "input");
            builder.AddAttribute(59, "type", "range");
            builder.AddAttribute(60, "class", "form-range mb-3 px-5");
            // The range 0.001 to 1 in steps of 0.001 displays as 0.1 % to 100.0 %.
            builder.AddAttribute(61, "min", "0.001");
            builder.AddAttribute(62, "max", "1");
            builder.AddAttribute(63, "step", "0.001");
            // Invariant culture for formatting and parsing keeps a '.' decimal separator, which
            // the HTML range input expects whatever the UI culture.
            builder.AddAttribute(64, "value", BindConverter.FormatValue(EditCutDetectionSensitivity, CultureInfo.InvariantCulture));
            // oninput fires while dragging, not only on release, so the percentage heading
            // re-renders live with each step.
            builder.AddAttribute(65, "oninput", EventCallback.Factory.CreateBinder(this, (double value) => EditCutDetectionSensitivity = value, EditCutDetectionSensitivity, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(66, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(67, "\r\n        ");

            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "g-col-2 text-break");
            builder.AddAttribute(70, CssScope);
            builder.AddContent(71, (string)R["CutDetection_MoreSensitive"]);
            builder.CloseElement();

            builder.AddMarkupContent(72, "\r\n        ");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "g-col-12 d-grid place-items-center");
            builder.AddAttribute(75, CssScope);
            builder.OpenElement(76, "div");
            // isInCut_edit only changes when a certainty value arrives, so after moving the slider
            // this indicator keeps its old state until the next certainty update.
            builder.AddAttribute(77, "class", "d-grid place-items-center connection-indicator " + (isInCut_edit ? " status-incut " : " status-default "));
            builder.AddAttribute(78, CssScope);
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "small text-light");
            builder.AddAttribute(81, CssScope);
            builder.AddContent(82, (string)R[inCutEditKey]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Cancel leaves everything unchanged. Save does not await the returned task, and it does
        /// not update the tile directly; the tile changes only when the tool publishes the new
        /// value through CutDetectionSensitivity_OnNext.
        /// </summary>
        private void SetCutDetectionSensitivityModalResponse(bool isSaved)
        {
            if (isSaved)
            {
                Tool?.SaveCutDetectionSensitivityAsync(EditCutDetectionSensitivity);
            }
        }

        private void ActivateEdit()
        {
            // Reseeding on every open discards an edit that was previously cancelled.
            EditCutDetectionSensitivity = CutDetectionSensitivity;
            SetCutDetectionSensitivityModal?.Activate();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            Log.Write(LogLevel.Trace, "SetCutDetectionSensitivity OnParametersSet()");

            // If Tool is null or not ready, nothing is subscribed and the tile keeps its default
            // of 0.0 %.
            if (Tool?.IsReady ?? false)
            {
                SubscribeData();

                // Seeding from the current output shows a value before the first stream
                // notification arrives.
                CutDetectionSensitivity = Tool.SetupData.CutDetectionSensitivity.Output;
            }
        }

        private string inCutKey = "Report_OutOfCut";
        private string inCutEditKey = "Report_OutOfCut";
        private bool isInCut_edit { get; set; } = false;
        private void InCut_OnNext(bool inCut)
        {
            inCutKey = inCut ? "Report_InCut" : "Report_OutOfCut";
            RunStateHasChanged();
        }

        private void RunStateHasChanged()
        {
            // Stream handlers run when the subscriptions publish, not from a UI event, so
            // re-rendering goes through InvokeAsyncWithCulture instead of a direct StateHasChanged
            // call.
            InvokeAsyncWithCulture(this.StateHasChanged);
        }

        private void CutDetectionSensitivity_OnNext(double value)
        {
            CutDetectionSensitivity = value;
            RunStateHasChanged();
        }

        private void InCutCertainty_OnNext(double value)
        {
            // The preview scales certainty by the edited sensitivity: a certainty of 4 with
            // sensitivity 0.25 gives 1.0, which counts as in cut; with 0.2 it gives 0.8, which is
            // out of cut.
            var newValue_EditCutDetect = value * EditCutDetectionSensitivity;


            // The threshold is inclusive, so a product of exactly 1 counts as in cut.
            var tmpIsInCut = newValue_EditCutDetect >= 1;

            inCutEditKey = tmpIsInCut ? "Report_InCut" : "Report_OutOfCut";
            isInCut_edit = tmpIsInCut;
            RunStateHasChanged();

            return;
        }

        /// <summary>
        /// All three subscriptions use the base class's CancelSubscriptionToken. Tool is
        /// null-checked here, but SetupData and StreamingData are dereferenced without checks.
        /// </summary>
        private void SubscribeData()
        {
            Tool?
                .SetupData.CutDetectionSensitivity.Subscribe(CutDetectionSensitivity_OnNext, CancelSubscriptionToken);

            Tool?
                .StreamingData.InCutCertainty.Subscribe(InCutCertainty_OnNext, CancelSubscriptionToken);

            Tool?
                .StreamingData.InCut.Subscribe(InCut_OnNext, CancelSubscriptionToken);
        }

        /// <summary>
        /// Only calls the base disposal; the shared subscription token comes from the base class.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
