/*
 * Renders editing forms for a list of accelerometer process presets as hand-built Blazor render
 * trees. The list component draws an Add button and, for each preset, an editor component followed
 * by a Delete button, and it changes the list it was given in place. The editor writes each edited
 * value straight back into its Preset object through setter lambdas. It has a text input for the
 * name, nine 0–1 range sliders with a percentage caption, and two nullable integer inputs. Because
 * edits land on the shared objects, whoever holds the list sees every change without any callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Blob;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class AccelerometerProcessPresetEditor : ComponentBase
    {
        /// <summary>
        /// Created once per component instance in hex form with no dashes. It prefixes every
        /// element id so that label "for" targets stay unique when several editors appear on one
        /// page.
        /// </summary>
        private string uId = Guid.NewGuid().ToString("N");

        [Parameter]
        public AccelerometerProcessPreset Preset { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing is rendered until a preset arrives, because every later line dereferences
            // Preset.
            if (Preset == null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-1");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", uId + "-name");
            builder.AddAttribute(4, "class", "form-label");
            builder.AddContent(5, "Name");
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n        ");
            builder.OpenComponent<InputText>(7);
            builder.AddComponentParameter(8, "id", uId + "-name");
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "Value", Preset.Name);
            // InputText reports edits through this callback, which stores the new string directly
            // on the preset. The ValueExpression on the next line is required by InputBase, which
            // throws without it, and it also identifies the field for validation.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Preset.Name = value));
            builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => Preset.Name));
            builder.CloseComponent();
            builder.CloseElement();

            // Each row takes its own outer sequence number from 13 to 21. AddRangeRow wraps its
            // content in a region, so the inner numbers 0–20 restart for every row without
            // clashing with those of other rows.
            AddRangeRow(builder, 13, "-roughnessMin", "Surface roughness display - minimum",
                Preset.SurfaceRoughnessDisplayMinimum, value => Preset.SurfaceRoughnessDisplayMinimum = value);
            AddRangeRow(builder, 14, "-roughnessMax", "Surface roughness display - maximum",
                Preset.SurfaceRoughnessDisplayMaximum, value => Preset.SurfaceRoughnessDisplayMaximum = value);
            AddRangeRow(builder, 15, "-roughnessFinishing", "Surface roughness - finishing",
                Preset.SurfaceRoughnessFinishing, value => Preset.SurfaceRoughnessFinishing = value);
            AddRangeRow(builder, 16, "-roughnessMedium", "Surface roughness - medium",
                Preset.SurfaceRoughnessMedium, value => Preset.SurfaceRoughnessMedium = value);
            AddRangeRow(builder, 17, "-roughnessRoughing", "Surface roughness - roughing",
                Preset.SurfaceRoughnessRoughing, value => Preset.SurfaceRoughnessRoughing = value);
            AddRangeRow(builder, 18, "-vibrationMin", "Vibration level display - minimum",
                Preset.VibrationLevelDisplayMinimum, value => Preset.VibrationLevelDisplayMinimum = value);
            AddRangeRow(builder, 19, "-vibrationMax", "Vibration level display - maximum",
                Preset.VibrationLevelDisplayMaximum, value => Preset.VibrationLevelDisplayMaximum = value);
            AddRangeRow(builder, 20, "-vibrationAcceptable", "Vibration level - acceptable",
                Preset.VibrationLevelAcceptable, value => Preset.VibrationLevelAcceptable = value);
            AddRangeRow(builder, 21, "-vibrationNotAcceptable", "Vibration level - not acceptable",
                Preset.VibrationLevelNotAcceptable, value => Preset.VibrationLevelNotAcceptable = value);

            // Number rows also pass an expression over the same property, because InputNumber,
            // like InputText, needs a ValueExpression.
            AddNumberRow(builder, 22, "-insertDurationWarning", "Insert duration warning",
                Preset.InsertDurationSecondsWarning, value => Preset.InsertDurationSecondsWarning = value,
                () => Preset.InsertDurationSecondsWarning);
            AddNumberRow(builder, 23, "-insertDurationWarningOver", "Insert duration warning over",
                Preset.InsertDurationSecondsWarningOver, value => Preset.InsertDurationSecondsWarningOver = value,
                () => Preset.InsertDurationSecondsWarningOver);
        }

        /// <summary>
        /// Renders a labelled native slider from 0 to 1 in steps of 0.001, so the stored values are
        /// fractions. The value is bound on "oninput" rather than "onchange", which writes the
        /// preset continuously while the slider is dragged.
        /// </summary>
        private void AddRangeRow(RenderTreeBuilder builder, int sequence, string idSuffix, string label, double value, Action<double> setter)
        {
            string id = uId + idSuffix;

            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0, "\r\n    ");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "mb-1");
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "for", id);
            builder.AddAttribute(5, "class", "form-label");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "range");
            builder.AddAttribute(10, "id", id);
            builder.AddAttribute(11, "class", "form-range");
            builder.AddAttribute(12, "min", "0");
            builder.AddAttribute(13, "max", "1");
            builder.AddAttribute(14, "step", "0.001");
            // Formatting and parsing both use the invariant culture, so the value travels as
            // "0.25" rather than "0,25". The browser's range input only understands a dot as the
            // decimal separator.
            builder.AddAttribute(15, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            // Tells the renderer that the oninput handler updates the "value" attribute, so that
            // its diff follows the value the browser already shows.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n        ");
            builder.OpenElement(18, "small");
            builder.AddAttribute(19, "class", "text-muted small d-flex justify-content-center");
            // The caption uses the current culture's percent format, unlike the invariant
            // attribute above. For example, 0.25 is shown as 25.00% under en-US.
            builder.AddContent(20, value.ToString("P"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a labelled InputNumber for a nullable int inside its own region. An empty box
        /// maps to null, and clearing the box passes null to the setter.
        /// </summary>
        private void AddNumberRow(RenderTreeBuilder builder, int sequence, string idSuffix, string label, int? value, Action<int?> setter, Expression<Func<int?>> expression)
        {
            string id = uId + idSuffix;

            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0, "\r\n    ");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "mb-1");
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "for", id);
            builder.AddAttribute(5, "class", "form-label");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenComponent<InputNumber<int?>>(8);
            builder.AddComponentParameter(9, "id", id);
            builder.AddComponentParameter(10, "class", "form-control");
            builder.AddComponentParameter(11, "Value", value);
            builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<int?>(this, setter));
            builder.AddComponentParameter(13, "ValueExpression", expression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Lists every preset in Data with its own editor and Delete button. An Add button appends a
    /// new default preset to the same list.
    /// </summary>
    public class AccelerometerProcessPresetList : ComponentBase
    {
        [Parameter]
        public IList<AccelerometerProcessPreset> Data { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Data == null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-1");
            builder.OpenElement(2, "button");
            // The callback is created with this component as receiver, so this component
            // re-renders after AddItem runs and the new preset's editor appears.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
            builder.AddAttribute(4, "class", "btn btn-primary d-inline-flex justify-content-center align-content-between");
            builder.AddAttribute(5, "type", "button");
            builder.AddMarkupContent(6, "<span class=\"material-icons me-2\">add</span>Add");
            builder.CloseElement();
            builder.CloseElement();

            for (int i = 0; i < Data.Count; i++)
            {
                // Copying i gives each delete lambda its own index. Capturing the loop variable
                // instead would make every button see Data.Count, the final value of i, when
                // clicked.
                int index = i;

                // Every item reuses sequence numbers 7–18 and has no key, so Blazor pairs editors
                // with items by position. After a removal, later editor instances receive the
                // following presets as new parameters and keep their old uId, while the last
                // instance is discarded.
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "border border-1 border-secondary p-3 mb-3");
                builder.OpenComponent<AccelerometerProcessPresetEditor>(9);
                builder.AddComponentParameter(10, "Preset", Data[index]);
                builder.CloseComponent();
                builder.AddMarkupContent(11, "\r\n                ");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "mt-3 text-end");
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(index)));
                builder.AddAttribute(16, "class", "btn btn-danger d-inline-flex justify-content-center align-content-between");
                builder.AddAttribute(17, "type", "button");
                builder.AddMarkupContent(18, "<span class=\"material-icons me-2\">delete</span>Delete preset");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void AddItem()
        {
            // Adds an empty preset, with all values taken from its defaults, at the end of the
            // list. The null-conditional means a null Data makes this do nothing.
            Data?.Add(new AccelerometerProcessPreset());
        }

        private void RemoveItem(int index)
        {
            // The index was captured during the render that drew the button, so it refers to the
            // list as it was at that moment.
            Data?.RemoveAt(index);
        }
    }
}
