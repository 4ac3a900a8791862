/*
 * Renders one table row for a recording index entry and lets the user change the entry's purpose,
 * toggle its reference flag or open its metadata for editing. Each edit first reloads the full
 * data model from the recording's file path, then changes it and saves it back through
 * CutFileOperations. The model is upserted into the injected record database only when the save
 * reports Ok. The row is drawn from the private _record copy rather than from the Record
 * parameter, so a purpose change can refresh the row by reloading the index entry from the
 * database and re-rendering.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Convert;

public class CutFilePurposeConverter_ListElement : Blazor.Components.SubscribingComponent
{
    #region local variables
    private readonly int previewHeight = 40;

    private readonly int previewWidth = 250;

    private readonly Dictionary<string, string> strokeColors = new Dictionary<string, string>
    {
        {"0a579244-3b90-41db-a99d-f8e049c76f19", "#30cebfaa"},
        {"1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", "#fe800caa"},
        {"ef45eeef-d42c-47a2-abf9-111f337904c2", "#e91e63aa"}
    };

    /// <summary>
    /// Holds the last model read by FetchDataModel and is shared by all three handlers; it keeps
    /// its previous value when there is no record to read from.
    /// </summary>
    private BrameNiaDataModel? dataModel;
    #endregion

    #region Parameters
    [Parameter]
    public bool IsEditModeActive { get; set; }

    [Parameter]
    public RecordingIndex? Record { get; set; }

    [Parameter]
    public EventCallback<BrameNiaDataModel> EditMetadataEvent { get; set; }

    #endregion

    #region Injections
    [Inject]
    private IRecordDatabase RecordDatabase { get; set; } = default!;

    #endregion

    #region Properties
    private RecordingIndex? _record { get; set; }

    #endregion

    #region Methods
    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match frames across renders. Nothing is
    /// emitted conditionally, so each number appears once in every render. Null-conditional access
    /// lets the row render empty cells before a record has been assigned.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "th");
        builder.AddAttribute(2, "class", "align-middle ps-3 text-start");
        builder.AddAttribute(3, "scope", "row");
        builder.AddContent(4, _record?.PartNumber);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "th");
        builder.AddAttribute(7, "class", "align-middle ps-3");
        builder.AddAttribute(8, "scope", "row");
        builder.AddContent(9, _record?.CustomerToolName);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "td");
        builder.AddAttribute(12, "class", "align-middle text-muted text-center");
        // When the record exists but its Duration is null, GetValueOrDefault yields TimeSpan.Zero,
        // so the cell shows a zero duration instead of staying empty.
        builder.AddContent(13, _record?.Duration.GetValueOrDefault().TimeSpanWithTotalHoursToString());
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "class", "align-middle text-muted text-center");
        builder.OpenElement(17, "span");
        // The same creation time fills two cells, converted to local time and formatted with
        // PcCulture: the standard format "t" here gives the short time, and "d" in the next cell
        // gives the short date.
        builder.AddContent(18, _record?.CreationTime?.ToLocalTime().ToString("t", IAppCulture.PcCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n    ");

        builder.OpenElement(20, "td");
        builder.AddAttribute(21, "class", "align-middle text-muted text-center");
        builder.OpenElement(22, "span");
        builder.AddContent(23, _record?.CreationTime?.ToLocalTime().ToString("d", IAppCulture.PcCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        builder.OpenElement(25, "td");
        builder.AddAttribute(26, "class", "align-middle text-muted text-center");
        // The click handler sits on the table cell rather than on the input, so a click anywhere
        // in the cell selects this purpose; the checked state is recomputed from _record.PurposeId
        // on each render.
        builder.AddAttribute(27, "onclick", new Action(() => HandleRadioClick(Guid.Parse("39ff70e3-2a5d-401c-b695-dbf450909640"))));
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "class", "form-check-input");
        builder.AddAttribute(30, "type", "radio");
        builder.AddAttribute(31, "checked", _record?.PurposeId == Guid.Parse("39ff70e3-2a5d-401c-b695-dbf450909640"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");

        builder.OpenElement(33, "td");
        builder.AddAttribute(34, "class", "align-middle text-muted text-center");
        builder.AddAttribute(35, "onclick", new Action(() => HandleRadioClick(Guid.Parse("67c07442-da78-48d7-b8a7-99b11fa9c0c9"))));
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "class", "form-check-input");
        builder.AddAttribute(38, "type", "radio");
        builder.AddAttribute(39, "checked", _record?.PurposeId == Guid.Parse("67c07442-da78-48d7-b8a7-99b11fa9c0c9"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");

        builder.OpenElement(41, "td");
        builder.AddAttribute(42, "class", "align-middle text-muted text-center");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "class", "form-check-input");
        builder.AddAttribute(45, "type", "checkbox");
        // A null IsReference renders unchecked.
        builder.AddAttribute(46, "checked", (object?)_record?.IsReference.GetValueOrDefault());
        // The handler flips the value stored in the file, not the value shown in this checkbox.
        builder.AddAttribute(47, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleIsReferenceClick));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n    ");

        builder.OpenElement(49, "td");
        builder.AddAttribute(50, "class", "align-middle text-muted text-center");
        builder.OpenComponent<Button>(51);
        builder.AddComponentParameter(52, "Icon", "edit");
        builder.AddComponentParameter(53, "Color", ButtonColor.Secondary);
        builder.AddComponentParameter(54, "class", "btn-sm");
        builder.AddComponentParameter(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClick));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// _record follows Record only when the parameter changes; between parameter sets, UpdateRecord
    /// may replace it with a fresh database lookup.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Record != _record)
        {
            _record = Record;
        }
    }

    /// <summary>
    /// Does nothing when no model could be read. Otherwise it moves text between PartNumber and
    /// CustomerToolName where needed, stores the new purpose id and saves.
    /// </summary>
    private async void HandleRadioClick(Guid purposeId)
    {
        await FetchDataModel();

        if (dataModel != null)
        {
            //when the current active radio button is set to product and the other one is pressed
            //we need to switch the PartNumber and CustomerToolName
            //otherwise the partnumber is moved into the customer tool name
            if (purposeId == Guid.Parse("39ff70e3-2a5d-401c-b695-dbf450909640"))
            {
                //no active pupose
                if (dataModel.PurposeId is null)
                {
                    //set the part number to the custtomer tool name if it is empty
                    if (string.IsNullOrEmpty(dataModel.Process.PartNumber))
                    {
                        // Example: with no purpose yet, an empty PartNumber and CustomerToolName
                        // "A7", choosing this purpose gives PartNumber "A7" and an empty
                        // CustomerToolName. A non-empty PartNumber is left unchanged.
                        dataModel.Process.PartNumber = dataModel.Process.CustomerToolName;
                        dataModel.Process.CustomerToolName = string.Empty;
                    }
                }
                else if (dataModel.PurposeId != purposeId)
                {
                    //purpose is active
                    dataModel.Process.PartNumber = dataModel.Process.CustomerToolName;
                    // Switching from another purpose moves the text even when PartNumber already
                    // holds a value, overwriting it. Re-selecting the current purpose moves
                    // nothing.
                    dataModel.Process.CustomerToolName = string.Empty;
                }
            }
            else if (purposeId == Guid.Parse("67c07442-da78-48d7-b8a7-99b11fa9c0c9"))
            {
                //no active pupose
                if (dataModel.PurposeId is null)
                {
                    //set the custommer tool name to the partnumber if it is empty
                    if (string.IsNullOrEmpty(dataModel.Process.CustomerToolName))
                    {
                        dataModel.Process.CustomerToolName = dataModel.Process.PartNumber;
                        dataModel.Process.PartNumber = string.Empty;
                    }
                }
                else if (dataModel.PurposeId != purposeId)
                {
                    //purpose is active
                    dataModel.Process.CustomerToolName = dataModel.Process.PartNumber;
                    dataModel.Process.PartNumber = string.Empty;
                }
            }

            // The purpose is saved even when it did not change, so clicking the option that is
            // already checked still rewrites the file.
            dataModel.PurposeId = purposeId;
            var result = await CutFileOperations.SaveAsync(dataModel);
            // The database only follows the file after a successful save. UpdateRecord runs either
            // way and reloads the row from the database.
            if (result == DataModelSaveResult.Ok) await RecordDatabase.UpsertDataModelAsync(dataModel);
            UpdateRecord();
        }
    }

    private async void HandleIsReferenceClick()
    {
        await FetchDataModel();
        if (dataModel != null)
        {
            // A missing flag counts as false, so the first toggle sets it to true.
            dataModel.IsReference = !(dataModel.IsReference ?? false);
            var result = await CutFileOperations.SaveAsync(dataModel);
            if (result == DataModelSaveResult.Ok) await RecordDatabase.UpsertDataModelAsync(dataModel);
        }
    }

    private void UpdateRecord()
    {
        // Looks the entry up again by its id, so the row shows what the database holds after the
        // upsert. A null _record passes a null id.
        _record = RecordDatabase.GetRecordingIndex(_record?.Id);
        // The re-render goes through InvokeAsyncWithCulture because this runs after awaits inside
        // an event handler.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private async Task FetchDataModel()
    {
        // Reads the whole model again from the record's file on every action, so each edit starts
        // from the stored state.
        if (this._record != null)
            dataModel = await CutFileOperations.ReadAllFromFileAsync(_record.Path);
    }

    async void HandleOnClick()
    {
        await FetchDataModel();
        // The callback receives whatever dataModel holds. That is null when no record was
        // available and nothing was read earlier.
        await EditMetadataEvent.InvokeAsync(dataModel);
    }
    #endregion
}
