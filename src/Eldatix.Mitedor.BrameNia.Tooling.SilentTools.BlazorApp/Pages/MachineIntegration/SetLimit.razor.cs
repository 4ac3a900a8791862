/*
 * Shows a limit as a semicircular gauge and lets the user change it in a modal. The modal holds a
 * second gauge, a range slider and, when SaveIsEnabled is given, an enable toggle. OpenEditModal
 * copies Value and IsEnabled into private edit fields, and the slider and toggle change only those
 * copies while the inner gauge redraws from them. Save passes the copies to the Save and
 * SaveIsEnabled callbacks, and Cancel drops them. The outer gauge changes only when the parent
 * passes new Value or IsEnabled parameters, because neither is written here.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class SetLimit : SubscribingComponent
    {
        [Parameter] public double Value { get; set; } = 0;
        [Parameter] public double ValueMaximum { get; set; }
        [Parameter] public double ValueMinimum { get; set; } = 0;
        [Parameter] public double Step { get; set; } = 1;
        [Parameter] public bool IsEnabled { get; set; } = true;
        [Parameter] public Action<double> Save { get; set; } = null!;
        /// <summary>
        /// Optional callback. When it is null, no enable toggle is rendered and both gauges keep
        /// Color even if the limit is disabled.
        /// </summary>
        [Parameter] public Action<bool>? SaveIsEnabled { get; set; } = null;
        [Parameter] public string Format { get; set; } = "F0";
        [Parameter] public string Unit { get; set; } = string.Empty;
        [Parameter] public string Color { get; set; } = "black";
        [Parameter] public string Description { get; set; } = string.Empty;
        [Parameter] public string ModalTitle { get; set; } = string.Empty;
        /// <summary>
        /// Working copies that the modal edits. They are seeded in OpenEditModal and read by the
        /// modal's gauge, slider and toggle.
        /// </summary>
        private double EditValue { get; set; } = 0;
        private bool EditIsEnabled { set; get; }
        /// <summary>
        /// Assigned by the reference capture at the end of BuildRenderTree, so it is null until the
        /// first render. The callers use ?. for that reason.
        /// </summary>
        private ModalGeneric EditModal { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<GraphSemiCircular>(0);
            builder.AddComponentParameter(1, "Value", Value);
            builder.AddComponentParameter(2, "MaxValue", ValueMaximum);
            builder.AddComponentParameter(3, "MinValue", ValueMinimum);
            builder.AddComponentParameter(4, "MarkerValue", Value);
            builder.AddComponentParameter(5, "IsMarkerActive", true);
            builder.AddComponentParameter(6, "IsMarkerValueHidden", true);
            builder.AddComponentParameter(7, "MarkerDescription", Description);
            builder.AddComponentParameter(8, "ValueFormat", Format);
            builder.AddComponentParameter(9, "Unit", Unit);
            builder.AddComponentParameter(10, "IsLimitDisplayedAsDisabled", !IsEnabled);
            // Grey is used only when a toggle exists (SaveIsEnabled set) and the limit is
            // disabled. For example, IsEnabled false with SaveIsEnabled null still draws Color.
            builder.AddComponentParameter(11, "Color", SaveIsEnabled == null || IsEnabled ? Color : "var(--bs-gray-700)");
            builder.AddComponentParameter(12, "StrokeWidth", 0.3);
            builder.AddComponentParameter(13, "CssClass", "align-self-end");
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\r\n\r\n");

            // The fragment runs again on each render, so it picks up the current EditValue and
            // EditIsEnabled. Its sequence numbers (24 to 70) do not overlap with the outer
            // builder's 0 to 23 and 71.
            RenderFragment modalContent = content =>
            {
                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "d-grid w-100 h-100 circularGraphContainer");
                content.AddAttribute(26, "style", "min-height: 20rem;");
                content.OpenComponent<GraphSemiCircular>(27);
                content.AddComponentParameter(28, "Value", EditValue);
                content.AddComponentParameter(29, "MaxValue", ValueMaximum);
                content.AddComponentParameter(30, "MinValue", ValueMinimum);
                content.AddComponentParameter(31, "MarkerValue", EditValue);
                content.AddComponentParameter(32, "IsMarkerActive", true);
                content.AddComponentParameter(33, "IsMarkerValueHidden", true);
                content.AddComponentParameter(34, "MarkerDescription", Description);
                content.AddComponentParameter(35, "ValueFormat", Format);
                content.AddComponentParameter(36, "Unit", Unit);
                content.AddComponentParameter(37, "IsLimitDisplayedAsDisabled", !EditIsEnabled);
                content.AddComponentParameter(38, "Color", SaveIsEnabled == null || EditIsEnabled ? Color : "var(--bs-gray-700)");
                content.AddComponentParameter(39, "StrokeWidth", 0.3);
                content.AddComponentParameter(40, "CssClass", "align-self-end");
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(41, "\r\n\r\n    ");

                content.OpenElement(42, "input");
                content.AddAttribute(43, "class", "form-range mt-5 mb-2 px-5");
                content.AddAttribute(44, "type", "range");
                // Range attributes use the invariant culture because HTML number attributes need a
                // dot as the decimal separator. For example, a Step of 0.5 under a comma-decimal
                // culture would otherwise render as "0,5".
                content.AddAttribute(45, "max", ValueMaximum.ToString(CultureInfo.InvariantCulture));
                content.AddAttribute(46, "min", ValueMinimum.ToString(CultureInfo.InvariantCulture));
                content.AddAttribute(47, "step", Step.ToString(CultureInfo.InvariantCulture));
                content.AddAttribute(48, "value", BindConverter.FormatValue(EditValue, invariant));
                // Binds on oninput rather than onchange, so EditValue and the gauge above follow
                // the slider while it is dragged. Parsing uses the same invariant culture as the
                // formatting.
                content.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => EditValue = value, EditValue, invariant));
                // Tells the renderer that the oninput binder updates the value attribute, so
                // diffing tracks the browser-side slider value.
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.AddMarkupContent(50, "\r\n\r\n    ");

                content.OpenElement(51, "div");
                content.AddAttribute(52, "class", "modal-footer");

                if (SaveIsEnabled != null)
                {
                    content.OpenComponent<InputToggle>(53);
                    content.AddComponentParameter(54, "IsActive", EditIsEnabled);
                    content.AddComponentParameter(55, "ColorOn", "var(" + Eldatix.Mitedor.BrameNia.Blazor.Components.Color.primary_VAR + ")");
                    // Flips only the working copy. Nothing reaches SaveIsEnabled until the Save
                    // button is pressed.
                    content.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create(this, () => { EditIsEnabled = !EditIsEnabled; }));
                    content.AddComponentParameter(57, "TextStart", (string)R["Machine_EnableLimit_Label"]);
                    content.CloseComponent();
                }

                RenderFragment cancelText = text => text.AddContent(63, (string)R["Button_Cancel"]);
                content.OpenComponent<Button>(58);
                content.AddComponentParameter(59, "Color", ButtonColor.Secondary);
                content.AddComponentParameter(60, "Icon", "close");
                // The modal's own buttons are hidden below, so these two buttons are the visible
                // exits. Both go through HandleEditModalExit, as does the modal's ExitEvent.
                content.AddComponentParameter(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEditModalExit(false)));
                content.AddAttribute(62, "ChildContent", cancelText);
                content.CloseComponent();
                content.AddMarkupContent(64, "\r\n        ");

                RenderFragment saveText = text => text.AddContent(70, (string)R["Button_Save"]);
                content.OpenComponent<Button>(65);
                content.AddComponentParameter(66, "Color", ButtonColor.Primary);
                content.AddComponentParameter(67, "Icon", "save");
                content.AddComponentParameter(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEditModalExit(true)));
                content.AddAttribute(69, "ChildContent", saveText);
                content.CloseComponent();

                content.CloseElement();
            };

            builder.OpenComponent<ModalGeneric>(15);
            builder.AddComponentParameter(16, "ModalSize", ModalSize.Large);
            builder.AddComponentParameter(17, "ExitEvent", EventCallback.Factory.Create<bool>(this, HandleEditModalExit));
            builder.AddComponentParameter(18, "TextButtonCancel", (string)R["Button_Cancel"]);
            builder.AddComponentParameter(19, "TextButtonVerify", (string)R["Button_Save"]);
            builder.AddComponentParameter(20, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(21, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(22, "TextTitle", ModalTitle);
            builder.AddAttribute(23, "ChildContent", modalContent);
            builder.AddComponentReferenceCapture(71, modal => EditModal = (ModalGeneric)modal);
            builder.CloseComponent();
        }

        /// <summary>
        /// Re-seeds the working copies from the current parameters on every call, so edits dropped
        /// by Cancel never carry over to the next opening. Before the first render EditModal is
        /// null, so only the copies are set.
        /// </summary>
        public void OpenEditModal()
        {
            EditValue = Value;
            EditIsEnabled = IsEnabled;
            EditModal?.Activate();
        }



        /// <summary>
        /// On Save, Save receives EditValue first and SaveIsEnabled receives EditIsEnabled second.
        /// On Cancel nothing is reset, because OpenEditModal re-seeds the copies. The modal is
        /// closed in both cases.
        /// </summary>
        void HandleEditModalExit(bool isVerified)
        {
            if (isVerified)
            {
                Save?.Invoke(EditValue);
                this.SaveIsEnabled?.Invoke(EditIsEnabled);
            }

            EditModal?.Close();
        }

        /// <summary>
        /// Culture shared by the slider's value formatting and by the binder's parsing.
        /// </summary>
        private CultureInfo invariant = CultureInfo.InvariantCulture;
    }
}
