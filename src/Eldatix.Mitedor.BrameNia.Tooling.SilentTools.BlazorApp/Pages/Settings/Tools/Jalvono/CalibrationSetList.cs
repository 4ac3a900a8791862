/*
 * Renders a list of calibration sets, each with its own CalibrationSetEditor, plus an Add button,
 * a per-set button that shows the set as JSON, and a per-set delete button. Add and delete change
 * the Data list in place. The JSON view serialises the chosen set into calibrationJson and
 * activates one shared modal that shows that text in a pre block. The modal is rendered even when
 * Data is null, and its reference is captured into textModal once it has rendered.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;

using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class CalibrationSetList : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture at the end of BuildRenderTree, so it stays null until the
        /// first render has finished.
        /// </summary>
        private ModalGeneric textModal;
        /// <summary>
        /// Holds the JSON of the set most recently chosen with the txt button; it stays empty until
        /// a set is chosen.
        /// </summary>
        private string calibrationJson = string.Empty;

        #region AutoProperties

        [Parameter]
        public IList<CalibrationSet> Data { get; set; }

        /// <summary>
        /// Passed unchanged to every CalibrationSetEditor, so the parent hears about
        /// calibration-value changes in any set.
        /// </summary>
        [Parameter]
        public Action<DateTime> CalibrationSetUpdated { get; set; }

        #endregion autoproperties

        /// <summary>
        /// Appends an empty set; the click callback re-renders this list, so a new editor appears
        /// at the end.
        /// </summary>
        private void AddItem()
        {
            Data?.Add(new CalibrationSet());
        }

        private void RemoveItem(int index)
        {
            Data?.RemoveAt(index);
        }

        /// <summary>
        /// Serialises one set for display. A null Data or an index with no element returns early,
        /// leaving calibrationJson and the modal as they were.
        /// </summary>
        private void CalibrationsToText(int index)
        {
            if (Data == null)
            {
                return;
            }

            // ElementAtOrDefault gives null for an index outside the list, and the null check
            // below turns that into a no-op.
            var data = Data.ElementAtOrDefault(index);

            if (data == null)
            {
                return;
            }

            // Indented output keeps the JSON readable inside the pre block. The click callback
            // re-renders this component afterwards, so the modal shows the new text.
            calibrationJson = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // textModal is null before the first render completes; the null-conditional skips
            // activation then.
            textModal?.Activate();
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
                        // The loop variable is shared across iterations, so the click lambdas
                        // capture this copy. Without it, every button would use the final value,
                        // Data.Count.
                        var index = i;
                        __builder.OpenElement(7, "div");
                        __builder.AddAttribute(8, "class", "border border-1 border-secondary p-3 mb-3");
                        __builder.OpenComponent<CalibrationSetEditor>(9);
                        __builder.AddComponentParameter(10, "CalibrationSetUpdated", (object)CalibrationSetUpdated);
                        __builder.AddComponentParameter(11, "CalibrationSet", (object)RuntimeHelpers.TypeCheck<CalibrationSet>((CalibrationSet)Data[index]));
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(12, "\n                ");
                        __builder.OpenElement(13, "div");
                        __builder.AddAttribute(14, "class", "mt-3 text-end");
                        __builder.OpenComponent<Button>(15);
                        __builder.AddComponentParameter(16, "onclick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (Action)(() => CalibrationsToText(index))));
                        __builder.AddAttribute(17, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                        {
                            __builder2.AddContent(18, "txt");
                        });
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(19, "\n                    ");
                        __builder.OpenComponent<Button>(20);
                        __builder.AddComponentParameter(21, "onclick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (Action)(() => RemoveItem(index))));
                        __builder.AddComponentParameter(22, "Icon", (object)"delete");
                        __builder.AddComponentParameter(23, "Color", (object)RuntimeHelpers.TypeCheck<ButtonColor>(ButtonColor.Danger));
                        __builder.AddAttribute(24, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                        {
                            __builder2.AddContent(25, "Delete set");
                        });
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
            }
            __builder.OpenComponent<ModalGeneric>(26);
            __builder.AddComponentParameter(27, "TextTitle", (object)"Calibration Set");
            __builder.AddComponentParameter(28, "IsVerifyButtonHidden", (object)RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(29, "IsCancelButtonHidden", (object)RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddAttribute(30, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
            {
                __builder2.OpenElement(31, "pre");
                __builder2.AddContent(32, calibrationJson);
                __builder2.CloseElement();
            }
            );
            __builder.AddComponentReferenceCapture(33, (object __value) => textModal = (ModalGeneric)__value);
            __builder.CloseComponent();
        }
    }
}
