/*
 * Edits a list of doubles in place: one numeric input and one delete button per entry, plus an Add
 * button that appends 0. Every change that succeeds (add, remove, or a parsed edit) calls
 * ListUpdated afterwards, so the owner can react. Values are written and read with the invariant
 * culture, so the decimal separator is always a dot. With a null Data nothing is rendered and the
 * handlers do nothing.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class DoubleListEditor : ComponentBase
    {
        #region AutoProperties

        [Parameter]
        public IList<double> Data { get; set; }

        /// <summary>
        /// Called after each change to Data. CalibrationSetEditor uses it to stamp the set and
        /// re-render itself.
        /// </summary>
        [Parameter]
        public Action ListUpdated { get; set; }

        /// <summary>
        /// Label prefix for each entry; entry 2 with "Calibration value" is labelled "Calibration
        /// value 2".
        /// </summary>
        [Parameter]
        public string ItemTitleBase { get; set; } = "Item";

        /// <summary>
        /// A random id prefix for each instance; combined with the entry index it keeps input ids
        /// unique across several list editors on a page.
        /// </summary>
        private string uId = Guid.NewGuid().ToString("N");

        #endregion autoproperties

        /// <summary>
        /// New entries start at 0.
        /// </summary>
        private void AddItem()
        {
            Data?.Add(0);
            ListUpdated?.Invoke();
        }

        private void RemoveItem(int index)
        {
            Data?.RemoveAt(index);
            ListUpdated?.Invoke();
        }

        /// <summary>
        /// Runs on the input's change event. Text that does not parse as a double, including an
        /// empty box, leaves the entry unchanged and does not call ListUpdated. "2.5e3", for
        /// example, is stored as 2500.
        /// </summary>
        private void ItemChanged(int index, ChangeEventArgs e)
        {
            var val = e.Value?.ToString() ?? string.Empty;

            if (Data != null && double.TryParse(val, CultureInfo.InvariantCulture, out var valDouble))
            {
                Data[index] = valDouble;
                ListUpdated?.Invoke();
            }
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Data != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mb-1");
                __builder.OpenElement(2, "button");
                __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddItem));
                __builder.AddAttribute(4, "class", "btn btn-primary d-inline-flex justify-content-center align-content-between");
                __builder.AddAttribute(5, "type", "button");
                __builder.AddMarkupContent(6, "<span class=\"material-icons me-2\">add</span>Add");
                __builder.CloseElement();
                __builder.CloseElement();
                if (Data.Count > 0)
                {
                    for (var i = 0; i < Data.Count; i++)
                    {
                        // A copy for the lambdas: the shared loop variable would otherwise give
                        // every row's handlers the final index, Data.Count.
                        var index = i;
                        __builder.OpenElement(7, "div");
                        __builder.AddAttribute(8, "class", "mb-1");
                        __builder.OpenElement(9, "label");
                        __builder.AddAttribute(10, "for", uId + "-" + index);
                        __builder.AddAttribute(11, "class", "form-label");
                        __builder.AddContent(12, ItemTitleBase);
                        __builder.AddContent(13, " ");
                        __builder.AddContent(14, index);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(15, "\n                ");
                        __builder.OpenElement(16, "div");
                        __builder.AddAttribute(17, "class", "input-group");
                        __builder.OpenElement(18, "input");
                        __builder.AddAttribute(19, "id", uId + "-" + index);
                        __builder.AddAttribute(20, "type", "number");
                        __builder.AddAttribute(21, "class", "form-control");
                        // Invariant formatting matches the invariant parse in ItemChanged, so a
                        // value round-trips; 0.5 is written as "0.5" in every culture.
                        __builder.AddAttribute(22, "value", Data[index].ToString(CultureInfo.InvariantCulture));
                        __builder.AddAttribute(23, "step", "any");
                        // The value is bound on change rather than on each keystroke, so a
                        // half-typed number is only parsed when the input commits it.
                        __builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => ItemChanged(index, e)));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(25, "\n                    ");
                        __builder.OpenElement(26, "button");
                        __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveItem(index)));
                        __builder.AddAttribute(28, "class", "btn btn-danger d-inline-flex justify-content-center align-content-between");
                        __builder.AddAttribute(29, "type", "button");
                        __builder.AddMarkupContent(30, "<span class=\"material-icons me-2\">delete</span>Delete");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
            }
        }
    }
}
