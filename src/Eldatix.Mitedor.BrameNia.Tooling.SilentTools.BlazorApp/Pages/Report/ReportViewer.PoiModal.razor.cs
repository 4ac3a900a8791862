/*
 * Builds the point-of-interest modal by hand with RenderTreeBuilder. RenderPoiModal wraps a
 * ModalGeneric whose child content is RenderPoiModalContent, which shows the read-only timestamp
 * and hosts an EditForm over editPoiContext whose body is RenderPoiForm. The name and description
 * inputs write straight into the poiName and poiDescription buffers. IsPoiEdited compares those
 * buffers with ActivePointOfInterest on every render, which hides the modal's close button and
 * swaps Cancel for a confirm-to-discard button. Saving passes form validation into
 * HandleClose(true), while discarding and cancelling call HandleClose(false); two nested data
 * holders for report series and single samples are also declared here.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
    {
        // True when the name or description in the POI modal differs from the active point of interest
        private bool IsPoiEdited => poiName != ActivePointOfInterest?.Name || poiDescription != ActivePointOfInterest?.Description;

        // Renders the POI modal view
        private void RenderPoiModal(RenderTreeBuilder builder)
        {
            // The ModalGeneric's own body and its cancel and verify buttons are switched off, so
            // the form in ChildContent supplies every input and footer button. The capture at
            // sequence 12 stores the instance in ModalAddPOI, which AddPOI and HandlePoiOnClick
            // later activate.
            builder.OpenComponent<ModalGeneric>(0);
            builder.AddComponentParameter(1, "TextTitle", (string)R["PointOfInterest"]);
            builder.AddComponentParameter(2, "CssClassForModalBackground", "rounded-5");
            builder.AddComponentParameter(3, "BackgroundCssClass", "neverExit");
            builder.AddComponentParameter(4, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(5, "IsVerifyButtonHidden", true);
            // Both this flag and the light-dismiss override follow IsPoiEdited, so they flip as
            // the user types: editing the name from "Spindle" to "Spindle 2" hides the close
            // button, and typing it back to "Spindle" shows it again.
            builder.AddComponentParameter(6, "IsCloseButtonHidden", IsPoiEdited);
            builder.AddComponentParameter(7, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(8, "OverrideLightDismissEnabled", IsPoiEdited);
            // ExitEvent reports a bool and routes it into HandleClose, the same method the form's
            // save, discard and cancel paths call.
            builder.AddComponentParameter(9, "ExitEvent", EventCallback.Factory.Create<bool>(this, HandleClose));
            builder.AddComponentParameter(10, "ModalSize", ModalSize.Small);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderPoiModalContent);
            builder.AddComponentReferenceCapture(12, value => ModalAddPOI = (ModalGeneric)value);
            builder.CloseComponent();
        }

        private void RenderPoiModalContent(RenderTreeBuilder builder)
        {
            // RenderPoiForm reads ActivePointOfInterest.Source without a null check, so this early
            // return keeps a modal that was opened with no active point from rendering the form.
            if (ActivePointOfInterest == null)
                return;

            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            builder.AddAttribute(2, "autocomplete", "off");
            builder.AddAttribute(3, "class", "form-control rounded-0 bg-primary text-dark text-center");
            builder.AddAttribute(4, "id", "poiTimeOutput");
            builder.AddAttribute(5, "disabled");
            // The field is disabled and only displays the time; a point whose Timestamp is null
            // fails the pattern match, so the value is null and the box is empty.
            builder.AddAttribute(6, "value", ActivePointOfInterest.Timestamp is TimeSpan timestamp ? StringExtensions.TimeSpanWithTotalHoursToString(timestamp) : null);
            builder.AddAttribute(7, CssScope);
            builder.CloseElement();

            builder.OpenComponent<EditForm>(8);
            builder.AddComponentParameter(9, "class", "");
            builder.AddComponentParameter(10, "EditContext", editPoiContext);
            // Runs only after the DataAnnotations validator and HandleValidationRequested leave no
            // messages, so a blank name on a point that needs one blocks the save.
            builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, () => HandleClose(true)));
            // The lambda ignores its EditContext argument and returns RenderPoiForm itself, so the
            // form body reads the component's fields directly.
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment<EditContext>)(context => RenderPoiForm));
            builder.CloseComponent();
        }

        private void RenderPoiForm(RenderTreeBuilder builder)
        {
            // Points added or detected after the fact keep their name locked, and for those the
            // placeholder shows the localized auto name from GetAutoPoiDisplayName instead of an
            // empty string.
            bool isNameReadOnly = ActivePointOfInterest.Source == PointOfInterestSource.ManuallyAddedAfter || ActivePointOfInterest.Source == PointOfInterestSource.DetectedAutomaticallyAfter;

            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "modal-body");
            builder.AddAttribute(3, CssScope);

            // Name
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "mb-3");
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "for", "poiTitleInput");
            builder.AddAttribute(9, "class", "form-label small text-muted");
            builder.AddAttribute(10, CssScope);
            builder.AddContent(11, (string)R["Name"]);
            builder.CloseElement();
            builder.OpenComponent<InputText>(12);
            builder.AddComponentParameter(13, "id", "poiTitleInput");
            builder.AddComponentParameter(14, "disabled", isNameReadOnly);
            builder.AddComponentParameter(15, "class", "form-control");
            builder.AddComponentParameter(16, "placeholder", isNameReadOnly ? GetAutoPoiDisplayName(ActivePointOfInterest) : string.Empty);
            // Value, ValueChanged and ValueExpression together form a manual two-way binding to
            // poiName; each committed change updates the buffer, and the next render recomputes
            // IsPoiEdited.
            builder.AddComponentParameter(17, "Value", poiName);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => poiName = value));
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => poiName));
            builder.CloseComponent();
            builder.OpenComponent<ValidationMessage<string>>(20);
            // For uses the same () => poiName expression that HandleValidationRequested keys its
            // messages by, which is how the required-name error appears under this field.
            builder.AddComponentParameter(21, "For", (Expression<Func<string>>)(() => poiName));
            builder.AddAttribute(22, "class", "invalid-feedback");
            builder.CloseComponent();
            builder.CloseElement();

            // Description
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "mb-3");
            builder.AddAttribute(25, CssScope);
            builder.OpenElement(26, "label");
            builder.AddAttribute(27, "for", "poiDescriptionInput");
            builder.AddAttribute(28, "class", "form-label small text-muted");
            builder.AddAttribute(29, CssScope);
            builder.AddContent(30, (string)R["Metadata_Description"]);
            builder.CloseElement();
            builder.OpenComponent<InputTextArea>(31);
            builder.AddComponentParameter(32, "class", "form-control");
            builder.AddComponentParameter(33, "id", "poiDescriptionInput");
            builder.AddComponentParameter(34, "rows", "3");
            builder.AddComponentParameter(35, "Value", poiDescription);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => poiDescription = value));
            builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => poiDescription));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Footer buttons
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "modal-footer");
            builder.AddAttribute(40, CssScope);
            // isDeleteVisible is true only after HandlePoiOnClick has opened an existing point
            // whose source is User, ML or Status. AddPOI clears it because a new point is not yet
            // in the list.
            if (isDeleteVisible)
            {
                builder.OpenComponent<Button_Verify>(41);
                builder.AddComponentParameter(42, "Icon", "delete");
                builder.AddComponentParameter(43, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(44, "ButtonTextContinue", (string)R["Button_Delete"]);
                builder.AddComponentParameter(45, "ColorContinue", ButtonColor.Danger);
                builder.AddComponentParameter(46, "OnVerify", EventCallback.Factory.Create(this, DeletePoI));
                builder.CloseComponent();
            }
            // With unsaved edits, the left button becomes a Button_Verify whose OnVerify discards
            // through HandleClose(false). Without edits, a plain button closes the same way.
            if (IsPoiEdited)
            {
                builder.OpenComponent<Button_Verify>(47);
                builder.AddComponentParameter(48, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(49, "Icon", "cancel");
                builder.AddComponentParameter(50, "ButtonTextContinue", (string)R["Button_Discard"]);
                builder.AddComponentParameter(51, "OnVerify", EventCallback.Factory.Create(this, () => HandleClose(false)));
                builder.AddComponentParameter(52, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Discard"])));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Button>(53);
                builder.AddComponentParameter(54, "Color", ButtonColor.Secondary);
                builder.AddComponentParameter(55, "Icon", "close");
                builder.AddComponentParameter(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleClose(false)));
                builder.AddComponentParameter(57, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Cancel"])));
                builder.CloseComponent();
            }
            // This is a submit button, so clicking it runs EditForm validation and then, only if
            // the form is valid, OnValidSubmit.
            builder.OpenComponent<Button>(58);
            builder.AddComponentParameter(59, "Type", ButtonType.Submit);
            builder.AddComponentParameter(60, "Icon", "save");
            builder.AddComponentParameter(61, "Color", ButtonColor.Primary);
            builder.AddComponentParameter(62, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Save"])));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Holds per-series display state for the selector panel. Name is the label shown beside
        /// the toggle, IsActive starts true, and IsBusyToggling feeds the toggle's busy indicator.
        /// The constructor does not set Id, so it stays Guid.Empty until assigned.
        /// </summary>
        private class ReportDataSerie(string name, string dataTypeId, ReportColor color, UnitType unitType = UnitType.Percentage, bool ExcludeFromSelectorGraph = false, int dataSeriesIndex = 0, bool isDisplayAbsoluteValues = false)
        {
            public Guid Id;

            public string Name = name;

            public string DataTypeId = dataTypeId;

            public ReportColor Color = color;

            public UnitType UnitType = unitType;

            // Indexing of serie when drawing on graph
            public int DataSeriesIndex = dataSeriesIndex;

            public bool IsBusyToggling;

            // Decide if serie should be displayed in mini overview chart
            public bool IsExcludedFromSelectorGraph = ExcludeFromSelectorGraph;

            public bool IsDisplayAbsoluteValues = isDisplayAbsoluteValues;

            public bool IsActive = true;
        }

        /// <summary>
        /// Immutable pair of a long time and a double value; both fields are readonly and are set
        /// only through the primary constructor.
        /// </summary>
        private struct SingleDataPoint(long time, double value)
        {
            public readonly long time = time;
            public readonly double value = value;
        }
    }
}
