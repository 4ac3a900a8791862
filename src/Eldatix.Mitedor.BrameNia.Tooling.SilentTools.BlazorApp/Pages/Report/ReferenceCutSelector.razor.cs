/*
 * Renders a read-only text box with the part number of a data model's reference cut, a button to
 * clear that reference, and a button that opens a modal list of reference recordings to choose
 * one. Choosing or clearing a reference sets the model's ReferenceDataModelId, saves the model to
 * file and to the record database, then raises OnNewReferenceCutSelected. OnParametersSet copies
 * the DataModel parameter into _dataModel, and rendering and both handlers read only that copy, so
 * nothing is saved before a non-null model arrives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public class ReferenceCutSelector : SubscribingComponent
    {
        [Parameter]
        public EventCallback OnNewReferenceCutSelected { get; set; }

        [Parameter]
        public BrameNiaDataModel DataModel { get; set; }
        /// <summary>
        /// Holds the last model taken from the DataModel parameter; comparing against it limits the
        /// database lookup in OnParametersSet to a model that differs from this one.
        /// </summary>
        private BrameNiaDataModel _dataModel { get; set; }

        [Inject]
        private IRecordDatabase RecordDatabase { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree after the first render, so it is null
        /// until then, which is why every use goes through ?. .
        /// </summary>
        private ReportListModal ReportModal;

        private string ReferenceCutName;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group gc-span-2");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "text");
            builder.AddAttribute(4, "disabled");
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "value", ReferenceCutName);
            builder.AddAttribute(7, "placeholder", (string)R["Common_Reference_SelectReference"]);
            builder.AddAttribute(8, "aria-label", (string)R["Common_Reference"]);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n    ");
            builder.OpenComponent<Button>(10);
            builder.AddComponentParameter(11, "Icon", "close");
            builder.AddComponentParameter(12, "Color", ButtonColor.Secondary);
            // Disabled both when no model has arrived yet and when the model has no reference id.
            builder.AddComponentParameter(13, "IsDisabled", _dataModel?.ReferenceDataModelId == null);
            builder.AddComponentParameter(14, "onclick", new Action(() => RemoveReferenceCut()));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n    ");
            builder.OpenComponent<Button>(16);
            // The same button shows "add" with no reference set and "edit" once one exists; either
            // way it only opens the modal.
            builder.AddComponentParameter(17, "Icon", _dataModel?.ReferenceDataModelId == null ? "add" : "edit");
            builder.AddComponentParameter(18, "onclick", new Action(() => ReportModal?.Activate()));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n\n");
            builder.OpenComponent<ReportListModal>(20);
            builder.AddComponentParameter(21, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, OnSelectHandler));
            builder.AddComponentParameter(22, "IsOnlyReference", true);
            builder.AddComponentReferenceCapture(23, value => ReportModal = (ReportListModal)value);
            builder.CloseComponent();
        }

        private async void OnSelectHandler(RecordingIndex recordingIndex)
        {
            ReportModal?.Deactivate();

            if (_dataModel != null && recordingIndex != null)
            {
                // Picking the cut that is already the reference only closes the modal: nothing is
                // saved and no event is raised.
                if (recordingIndex.CutId != _dataModel.ReferenceDataModelId)
                {
                    _dataModel.ReferenceDataModelId = recordingIndex.CutId;
                    ReferenceCutName = recordingIndex.PartNumber;
                    // The file save and the database upsert are both awaited before the callback,
                    // so OnNewReferenceCutSelected handlers run only after both have finished.
                    await CutFileOperations.SaveAsync(_dataModel);
                    await RecordDatabase.UpsertDataModelAsync(_dataModel);
                    await OnNewReferenceCutSelected.InvokeAsync();
                }
            }
        }

        private async void RemoveReferenceCut()
        {
            ReportModal?.Deactivate();

            if (_dataModel != null)
            {
                // Runs even if no reference was set, still saving the model and raising the event.
                _dataModel.ReferenceDataModelId = null;
                ReferenceCutName = null;
                await CutFileOperations.SaveAsync(_dataModel);
                await RecordDatabase.UpsertDataModelAsync(_dataModel);
                await OnNewReferenceCutSelected.InvokeAsync();
            }
        }

        protected override void OnParametersSet()
        {
            if (DataModel != null && DataModel != _dataModel)
            {
                _dataModel = DataModel;

                // If no index returned by GetRecordingIndexes(1) has a matching CutId,
                // ReferenceCutName stays null and the input shows its placeholder.
                var refCut = RecordDatabase.GetRecordingIndexes(1).FirstOrDefault(x => x.CutId == _dataModel.ReferenceDataModelId);

                ReferenceCutName = refCut?.PartNumber;
            }

            base.OnParametersSet();
        }
    }
}
