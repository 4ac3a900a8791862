/*
 * Renders the report's side panel: per-series show/hide toggles, the scaling switches, a zoom
 * slider, and crop, export and delete actions. Each clickable label and its InputToggle call the
 * same handler, so either target changes the same setting. The panel only reads component state
 * such as displayedDataSeries, the active and toggling flags, zoomFactor and isManaged, and hands
 * all work to handlers on ReportViewer. BuildMetadataEditor and CaptureSelectorModal supply the
 * metadata editor and the SelectorModal reference that OpenEditMetadata and CloseEditMetadata use.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
{
    /// <summary>
    /// Every element built in these files gets this attribute name so that the component's isolated
    /// stylesheet rules match it. Content added with AddMarkupContent must carry the attribute
    /// inline.
    /// </summary>
    private const string CssScope = "b-b09w7vjqz9";
    /// <summary>
    /// Raw markup bypasses AddAttribute, so the scope attribute is written into the string itself;
    /// the same spacer is reused between sections.
    /// </summary>
    private const string SpacerMarkup = "<hr class=\"gc-span-2 invisible my-2\" b-b09w7vjqz9>";

    private void BuildSelectorPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid text-muted selectorContainer");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "h5");
        builder.AddAttribute(4, "class", "text-muted text-uppercase mb-0 gc-span-2");
        builder.AddAttribute(5, CssScope);
        builder.AddContent(6, (string)R["Show_Hide"]);
        builder.CloseElement();

        // A series gets a row only if its DataTypeId, parsed as a Guid, matches some DataTypeId in
        // _dataModel.DataDescriptions; Guid.Parse throws FormatException on a DataTypeId that is
        // not a Guid. Sequence numbers 7 to 16 repeat on every pass, which the diffing expects
        // because they mark source positions, not iterations.
        foreach (ReportDataSerie dataserie in displayedDataSeries.Where(d => _dataModel.DataDescriptions.Where(e => e.DataTypeId == Guid.Parse(d.DataTypeId)).Any()))
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "pe-4");
            // The label span and the toggle below both call OnActiveStateButtonClickedHandler for
            // the same series, so clicking the name behaves like clicking the switch.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActiveStateButtonClickedHandler(dataserie)));
            builder.AddAttribute(10, CssScope);
            builder.AddContent(11, dataserie.Name);
            builder.CloseElement();

            builder.OpenComponent<InputToggle>(12);
            builder.AddComponentParameter(13, "IsActive", dataserie.IsActive);
            builder.AddComponentParameter(14, "IsBusy", dataserie.IsBusyToggling);
            builder.AddComponentParameter(15, "RemoveMargin", true);
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => OnActiveStateButtonClickedHandler(dataserie)));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(17, SpacerMarkup);

        builder.OpenElement(18, "h5");
        builder.AddAttribute(19, "class", "text-muted text-uppercase mb-0 gc-span-2");
        builder.AddAttribute(20, CssScope);
        builder.AddContent(21, (string)R["Scaling"]);
        builder.CloseElement();

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "pe-4");
        // UpdateAutoscaleAsync is shared by this label and the autoscale toggle below.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateAutoscaleAsync));
        builder.AddAttribute(25, CssScope);
        builder.AddContent(26, (string)R["Autoscale"]);
        builder.CloseElement();

        builder.OpenComponent<InputToggle>(27);
        builder.AddComponentParameter(28, "IsActive", isAutoscaleActive);
        builder.AddComponentParameter(29, "RemoveMargin", true);
        builder.AddComponentParameter(30, "IsBusy", isAutoscaleToggling);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create(this, UpdateAutoscaleAsync));
        builder.CloseComponent();

        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "pe-4");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnScaleGraphsIndividuallyButtonClickedHandler));
        builder.AddAttribute(35, CssScope);
        builder.AddContent(36, (string)R["Graph_Scale_Individually"]);
        builder.CloseElement();

        builder.OpenComponent<InputToggle>(37);
        builder.AddComponentParameter(38, "IsActive", isScaleGraphsIndividuallyActive);
        builder.AddComponentParameter(39, "RemoveMargin", true);
        // Both sub-options are disabled while autoscale is off, so they can only be changed with
        // autoscale on, but their stored state is still shown.
        builder.AddComponentParameter(40, "IsDisabled", !isAutoscaleActive);
        builder.AddComponentParameter(41, "IsBusy", isScaleToActiveAreaToggling);
        builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create(this, OnScaleGraphsIndividuallyButtonClickedHandler));
        builder.CloseComponent();

        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "pe-4");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnScaleToActiveAreaButtonClickedHandler));
        builder.AddAttribute(46, CssScope);
        builder.AddContent(47, (string)R["Graph_Scale_To_Area"]);
        builder.CloseElement();

        builder.OpenComponent<InputToggle>(48);
        builder.AddComponentParameter(49, "IsActive", isScaleToActiveAreaActive);
        builder.AddComponentParameter(50, "RemoveMargin", true);
        builder.AddComponentParameter(51, "IsDisabled", !isAutoscaleActive);
        builder.AddComponentParameter(52, "IsBusy", isScaleToActiveAreaToggling);
        builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create(this, OnScaleToActiveAreaButtonClickedHandler));
        builder.CloseComponent();

        // The zoom header, value and slider are left out entirely when no series are displayed.
        if (displayedDataSeries.Count() > 0)
        {
            builder.AddMarkupContent(54, SpacerMarkup);

            builder.OpenElement(55, "h5");
            builder.AddAttribute(56, "class", "text-muted text-uppercase mb-0");
            builder.AddAttribute(57, CssScope);
            builder.AddContent(58, (string)R["Zoom"]);
            builder.CloseElement();

            builder.OpenElement(59, "h5");
            builder.AddAttribute(60, "class", "text-muted text-uppercase mb-0 justify-self-end");
            builder.AddAttribute(61, CssScope);
            builder.AddContent(62, zoomFactor);
            builder.CloseElement();

            builder.OpenElement(63, "input");
            builder.AddAttribute(64, "type", "range");
            // The slider is mirrored horizontally, so dragging right lowers the value: with max 4,
            // the far right end is 1 and the far left end is 4.
            builder.AddAttribute(65, "style", "transform: scaleX(-1);");
            builder.AddAttribute(66, "class", "form-range gc-span-2");
            builder.AddAttribute(67, "min", "1");
            // max follows ActiveSeriesCount, the same upper bound that the zoomFactor setter
            // clamps to.
            builder.AddAttribute(68, "max", ActiveSeriesCount);
            builder.AddAttribute(69, "step", "1");
            builder.AddAttribute(70, "value", BindConverter.FormatValue(zoomFactor));
            // Input events go through the zoomFactor setter, which clamps the value to
            // 1..ActiveSeriesCount and forwards it to the graph module. SetUpdatesAttributeName
            // tells the renderer that this handler updates value, so the DOM value stays in sync.
            builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, (int value) => zoomFactor = value, zoomFactor));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(72, CssScope);
            // Keying on ActiveSeriesCount makes the renderer replace the input whenever the series
            // count changes, so the element is rebuilt with the new max instead of being patched.
            builder.SetKey(ActiveSeriesCount);
            builder.CloseElement();
        }

        builder.OpenElement(73, "h5");
        builder.AddAttribute(74, "class", "text-muted text-uppercase gc-span-2 mb-0");
        builder.AddAttribute(75, CssScope);
        builder.AddContent(76, (string)R["Common_Crop"]);
        builder.CloseElement();

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "gc-span-2 d-grid export-button-container");
        builder.AddAttribute(79, CssScope);
        builder.OpenComponent<Button_Verify>(80);
        builder.AddComponentParameter(81, "Color", ButtonColor.Secondary);
        builder.AddComponentParameter(82, "Icon", "content_cut");
        builder.AddComponentParameter(83, "ContainerCssClass", "gc-span-2");
        builder.AddComponentParameter(84, "CssClass", "w-100");
        builder.AddComponentParameter(85, "IconContinue", "content_cut");
        builder.AddComponentParameter(86, "ColorContinue", ButtonColor.Danger);
        builder.AddComponentParameter(87, "ButtonTextContinue", (string)R["Common_Crop"]);
        // Cropping is disabled whenever a reference model is supplied; OnVerify runs
        // CropToSelectedArea on the current selection.
        builder.AddComponentParameter(88, "IsDisabled", ReferenceDataModel is not null);
        builder.AddComponentParameter(89, "OnVerify", EventCallback.Factory.Create(this, CropToSelectedArea));
        builder.AddComponentParameter(90, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Graph_CropToSelectedArea"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(91, SpacerMarkup);

        builder.OpenElement(92, "h5");
        builder.AddAttribute(93, "class", "text-muted text-uppercase gc-span-2 mb-0");
        builder.AddAttribute(94, CssScope);
        builder.AddContent(95, (string)R["Button_Export"]);
        builder.CloseElement();

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "gc-span-2 d-grid export-button-container");
        builder.AddAttribute(98, CssScope);
        builder.OpenComponent<Button>(99);
        builder.AddComponentParameter(100, "Color", ButtonColor.Secondary);
        // The .cut export needs isManaged, which OnParametersSetAsync sets from
        // RecordDatabase.Contains for the current model; the .xlsx export below has no such
        // condition.
        builder.AddComponentParameter(101, "IsDisabled", !isManaged);
        builder.AddComponentParameter(102, "Icon", "export");
        builder.AddComponentParameter(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCutFileAsync));
        builder.AddComponentParameter(104, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, ".cut")));
        builder.CloseComponent();
        builder.OpenComponent<Button>(105);
        builder.AddComponentParameter(106, "Color", ButtonColor.Tertiary);
        builder.AddComponentParameter(107, "Icon", "export");
        builder.AddComponentParameter(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportModel));
        builder.AddComponentParameter(109, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, ".xlsx")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(110, SpacerMarkup);

        builder.OpenElement(111, "h5");
        builder.AddAttribute(112, "class", "text-muted text-uppercase gc-span-2 mb-0");
        builder.AddAttribute(113, CssScope);
        builder.AddContent(114, (string)R["Button_Delete"]);
        builder.CloseElement();

        builder.OpenComponent<Button_Verify>(115);
        builder.AddComponentParameter(116, "Color", ButtonColor.Secondary);
        // Disabled when the parent bound nothing to DeleteEvent; otherwise confirming raises
        // DeleteEvent to the parent.
        builder.AddComponentParameter(117, "IsDisabled", !DeleteEvent.HasDelegate);
        builder.AddComponentParameter(118, "Icon", "delete");
        builder.AddComponentParameter(119, "IconContinue", "delete");
        builder.AddComponentParameter(120, "ColorContinue", ButtonColor.Danger);
        builder.AddComponentParameter(121, "ButtonTextContinue", (string)R["Button_Delete"]);
        builder.AddComponentParameter(122, "OnVerify", EventCallback.Factory.Create(this, () => DeleteEvent.InvokeAsync()));
        builder.AddComponentParameter(123, "ContainerCssClass", "gc-span-2");
        builder.AddComponentParameter(124, "CssClass", "w-100");
        builder.AddComponentParameter(125, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Delete"])));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Gives the metadata editor the DataModel parameter as received. Its Done callback goes to
    /// CloseEditMetadata, which closes SelectorModal and re-renders only when the editor passes
    /// true.
    /// </summary>
    private void BuildMetadataEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MetadataEditor>(0);
        builder.AddComponentParameter(1, "EditDataModel", DataModel);
        builder.AddComponentParameter(2, "Done", EventCallback.Factory.Create<bool>(this, CloseEditMetadata));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reference-capture callback. OpenEditMetadata activates the stored SelectorModal and
    /// CloseEditMetadata closes it, and both do nothing while it is still null.
    /// </summary>
    private void CaptureSelectorModal(object value)
    {
        SelectorModal = (ModalGeneric)value;
    }
}
