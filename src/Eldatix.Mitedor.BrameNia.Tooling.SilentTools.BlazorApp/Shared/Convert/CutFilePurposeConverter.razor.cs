/*
 * Lists recordings from the record database in a virtualized table and lets each row open a
 * metadata editor in a modal. Header cells come from HeaderColumns, with each resource key looked
 * up in R. The Virtualize component asks LoadRecordsAsync for only the visible window of rows, and
 * each row renders a list element whose EditMetadataEvent reaches HandleEditMetadata. That handler
 * stores the model in editDataModel, which the modal's editor reads on render, and opens the
 * modal; the editor's ExitEvent closes it again.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Eldatix.Mitedor.Common;
using LiteDB;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Convert;

public class CutFilePurposeConverter : SubscribingComponent
{
    /// <summary>
    /// Each entry yields one header cell, in array order; IsCentered adds the text-center class to
    /// that cell only.
    /// </summary>
    private static readonly (string ResourceKey, bool IsCentered)[] HeaderColumns =
    {
        ("Metadata_ComponentId", false),
        ("Common_Tool", false),
        ("Metadata_Duration", true),
        ("Time", true),
        ("Common_Date", true),
        ("Recording_Title", true),
        ("Common_Measurement", true),
        ("Common_Reference", true),
        ("Button_Edit", true),
    };

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IStoragePathProvider StoragePathProvider { get; set; } = default!;

    [Inject]
    private ISettingsManager settingsManager { get; set; } = default!;

    [Inject]
    private IExportFileProvider FileExporter { get; set; } = default!;

    [Inject]
    private IImportFileProvider FileImporter { get; set; } = default!;

    [Inject]
    private IRecordDatabase RecordDatabase { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "scrollable h-100 d-grid");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "p-3 py-0 mt-2 mb-3 scrollable h-100 overflow-auto");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "table table-hover text-start px-3 graphPageContainer");

        builder.OpenElement(6, "thead");
        builder.AddAttribute(7, "class", "small");
        builder.OpenElement(8, "tr");
        foreach (var column in HeaderColumns)
        {
            // Sequence numbers 9 to 12 repeat on every pass of the loop, as Blazor expects for
            // content produced from one source location inside a loop.
            builder.OpenElement(9, "th");
            builder.AddAttribute(10, "scope", "col");
            if (column.IsCentered)
            {
                builder.AddAttribute(11, "class", "text-center");
            }
            builder.AddContent(12, R[column.ResourceKey]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "tbody");
        builder.OpenComponent<Virtualize<RecordingIndex>>(14);
        builder.AddComponentParameter(15, "ItemsProvider", new ItemsProviderDelegate<RecordingIndex>(LoadRecordsAsync));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment<RecordingIndex>)(record => itemBuilder =>
        {
            itemBuilder.OpenComponent<CutFilePurposeConverter_ListElement>(17);
            itemBuilder.AddComponentParameter(18, "Record", record);
            itemBuilder.AddComponentParameter(19, "EditMetadataEvent", EventCallback.Factory.Create<BrameNiaDataModel>(this, HandleEditMetadata));
            // Keying by record id lets the diff match row components to records when the visible
            // window shifts during scrolling, rather than matching them by position.
            itemBuilder.SetKey(record.Id);
            itemBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(20, value => ReportVirtualList = (Virtualize<RecordingIndex>)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ModalGeneric>(21);
        // With light dismiss off and the close, cancel and verify buttons hidden, the editor's
        // ExitEvent is the only path in this code that closes the dialog.
        builder.AddComponentParameter(22, "IsLightDismissEnabled", false);
        builder.AddComponentParameter(23, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(24, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(25, "IsModalBodyNotUsed", false);
        builder.AddComponentParameter(26, "IsCloseButtonHidden", true);
        builder.AddComponentParameter(27, "ModalSize", ModalSize.ExtraLarge);
        builder.AddComponentParameter(28, "CssClass", "modal-height-fixed");
        builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<UnsafeCutFileMetadataEditor>(30);
            contentBuilder.AddComponentParameter(31, "DataModel", editDataModel);
            contentBuilder.AddComponentParameter(32, "ExitEvent", EventCallback.Factory.Create(this, () =>
            {
                EditMetadataModal?.Close();
            }));
            contentBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(33, value => EditMetadataModal = (ModalGeneric)value);
        builder.CloseComponent();
    }

    public Virtualize<RecordingIndex>? ReportVirtualList { get; set; }

    private async ValueTask<ItemsProviderResult<RecordingIndex>> LoadRecordsAsync(ItemsProviderRequest request)
    {
        var allRecords = RecordDatabase.GetQuery();

        // Virtualize uses this full count as the total item count to size its scroll area,
        // independent of the page returned.
        int numRecords = allRecords.Count();

        // Example: StartIndex 40 and Count 20 over 100 records skip the first 40 and return
        // records 40 to 59, with a total of 100.
        var recordsPage = allRecords
                            .Skip(request.StartIndex)
                            .Limit(request.Count)
                            .ToEnumerable();
       
        return new ItemsProviderResult<RecordingIndex>(recordsPage, numRecords);
    }


    ModalGeneric? EditMetadataModal;
    BrameNiaDataModel? editDataModel;
    private void HandleEditMetadata(BrameNiaDataModel dataModel)
    {
        // A null model is ignored and the modal stays closed; editDataModel is set before Activate
        // so the editor renders with the chosen record.
        if (dataModel != null)
        {
            this.editDataModel = dataModel;
            this.EditMetadataModal?.Activate();
        }
    }
}
