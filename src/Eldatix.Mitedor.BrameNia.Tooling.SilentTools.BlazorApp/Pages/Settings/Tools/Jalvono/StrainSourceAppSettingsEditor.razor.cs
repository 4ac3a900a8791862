/*
 * Renders the strain source settings section, or nothing when Settings is null. Otherwise it shows
 * a heading, then either the preset list editor, which is given the same ProcessPresets list
 * instance and so edits it in place, or an Add button when that list is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;

public class StrainSourceAppSettingsEditor : ComponentBase
{
    [Parameter]
    public StrainSourceAppSettings? Settings { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (this.Settings != null)
        {
            __builder.AddMarkupContent(0, "<h6 class=\"mt-3\">Process presets</h6>");
            // The null check, not emptiness, picks the branch: an empty list still shows the list
            // editor, and only null offers the button.
            if (this.Settings.ProcessPresets != null)
            {
                __builder.OpenComponent<StrainProcessPresetList>(1);
                __builder.AddComponentParameter(2, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IList<StrainProcessPreset>>(this.Settings.ProcessPresets));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "mb-1");
                __builder.OpenElement(5, "button");
                // Clicking replaces the null list with one holding a single new preset; because
                // the callback is created with this component as receiver, the component
                // re-renders afterwards and takes the list branch.
                __builder.AddAttribute(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.Settings.ProcessPresets = new List<StrainProcessPreset>() { new StrainProcessPreset() }));
                __builder.AddAttribute(7, "class", "btn btn-primary d-inline-flex justify-content-center align-content-between");
                __builder.AddAttribute(8, "type", "button");
                __builder.AddMarkupContent(9, "<span class=\"material-icons me-2\">add</span>Add");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }
}
