/*
 * Renders a list of strain process presets with an Add button, one StrainProcessPresetEditor per
 * preset, and a delete button under each. Add and delete change the Data list in place, and the
 * click callbacks re-render the list to match. Each editor gets the list's own preset object, so
 * edits also land in Data. With a null Data nothing is rendered and both handlers do nothing.
 */
#pragma warning disable CS8618
using System.Collections.Generic;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;

using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class StrainProcessPresetList : ComponentBase
    {
        #region AutoProperties

        [Parameter]
        public IList<StrainProcessPreset> Data { get; set; }

        #endregion autoproperties

        /// <summary>
        /// Appends a new default preset; after the re-render it appears as the last editor.
        /// </summary>
        private void AddItem()
        {
            Data?.Add(new StrainProcessPreset());
        }

        /// <summary>
        /// Removes by position. Later presets move up one place and are shown at their new indexes
        /// on the next render.
        /// </summary>
        private void RemoveItem(int index)
        {
            Data?.RemoveAt(index);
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
                        // The loop variable is shared across iterations, so each delete lambda
                        // captures its own copy; otherwise every button would remove at
                        // Data.Count.
                        var index = i;
                        __builder.OpenElement(7, "div");
                        __builder.AddAttribute(8, "class", "border border-1 border-secondary p-3 mb-3");
                        // The editor receives the preset object from the list rather than a copy,
                        // so edits go straight into Data.
                        __builder.OpenComponent<StrainProcessPresetEditor>(9);
                        __builder.AddComponentParameter(10, "Preset", (object)RuntimeHelpers.TypeCheck<StrainProcessPreset>((StrainProcessPreset)Data[index]));
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(11, "\r\n                ");
                        __builder.OpenElement(12, "div");
                        __builder.AddAttribute(13, "class", "mt-3 text-end");
                        __builder.OpenElement(14, "button");
                        __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveItem(index)));
                        __builder.AddAttribute(16, "class", "btn btn-danger d-inline-flex justify-content-center align-content-between");
                        __builder.AddAttribute(17, "type", "button");
                        __builder.AddMarkupContent(18, "<span class=\"material-icons me-2\">delete</span>Delete preset");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
            }
        }
    }
}
