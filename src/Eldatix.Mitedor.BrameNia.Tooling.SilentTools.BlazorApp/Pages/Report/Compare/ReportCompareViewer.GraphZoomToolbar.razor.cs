/*
 * Toolbar, hover and keyboard handlers of the compare viewer, working on the shared list of loaded
 * data models and the set of selected ids. Removal, undo and redo share two stacks of (model,
 * index) lists: removing pushes onto the deletion stack and clears redo, undo moves an entry to
 * the redo stack and reinserts its models, and redo removes them again and pushes a fresh entry.
 * Outlier detection loads the cut files of the selected models, replaces the selection with the
 * outliers and removes them through the same path, so one undo brings them back. Both the toolbar
 * and script-side keyboard shortcuts route into these handlers.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Localization;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare
{
    public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
    {
        private void ComputeAvailableDisplayFields()
        {
            // The (key, label) list is rebuilt from scratch on each call; with no non-null models
            // it stays empty.
            _availableDisplayFields.Clear();

            var filtered = DataModels.Cast<BrameNiaDataModel>().Where(dm => dm is not null).ToList();
            if (!filtered.Any()) 
                return;

            var standardFields = GetStaticFieldDescriptors();
            
            foreach (var (fieldName, displayName, getter) in standardFields)
            {
                // A standard field is offered when at least one model gives a value that
                // IsEmptyValue does not reject, so a field that is "n/a" in every model is left
                // out; order follows GetStaticFieldDescriptors.
                var anyHasData = filtered.Any(m => !IsEmptyValue(getter(m)));
                if (anyHasData)
                    _availableDisplayFields.Add((fieldName, displayName));
            }
            
            // The set is case-insensitive, so keys such as "Coolant" and "coolant" from different
            // models collapse to the spelling seen first.
            var customFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dm in filtered)
            {
                if (dm.Process?.CustomFields is null) 
                    continue;
                foreach (var key in dm.Process.CustomFields.Keys)
                {
                    // Each key is checked against all models, not just the one it came from, and
                    // is kept if any model has a non-empty formatted value for it.
                    bool hasData = filtered.Any(mm => mm.Process?.CustomFields is not null 
                                                   && mm.Process.CustomFields.TryGetValue(key, out var v)
                                                   && !IsEmptyValue(FormatOrNA(v)));
                    if (hasData) 
                        customFieldNames.Add(key);
                }
            }

            // Custom fields follow the standard ones, sorted with the default string comparison,
            // keyed "Custom." plus the name (e.g. "Custom.Coolant") and labelled with the bare
            // name.
            foreach (var key in customFieldNames.OrderBy(k => k))
            {
                _availableDisplayFields.Add(($"Custom.{key}", key));
            }
        }

        /// <summary>
        /// List hover direction: asks the script side to show the tooltip for this model.
        /// OnGraphDataModelHover below is the reverse direction, called from script when a graph
        /// point is hovered, and highlights and scrolls to the point.
        /// </summary>
        private async Task OnDataModelHover(string dataModelId)
        {
            await JsRuntime.InvokeVoidAsync("dataModelManager.showTooltipForDataModelId", dataModelId);
        }

        [JSInvokable("OnGraphDataModelHover")]
        public async Task OnGraphDataModelHover(string dataModelId)
        {
            await Graph.HighlightAndScrollToPoint(dataModelId).ConfigureAwait(false);
        }

        [JSInvokable("OnGraphDataModelHoverExit")]
        public async Task OnGraphDataModelHoverExit()
        {
            await Graph.ClearCompHighlight().ConfigureAwait(false);
        }

        /// <summary>
        /// Leaving a list item hides the script tooltip and also clears the graph highlight.
        /// </summary>
        private async Task OnDataModelHoverExit(string dataModelId)
        {
            await JsRuntime.InvokeVoidAsync("dataModelManager.hideTooltip", dataModelId);
            await Graph.ClearCompHighlight().ConfigureAwait(false);
        }

        private async Task OnZoomClicked()
        {
            // Without a zoom target id nothing happens; otherwise the graph zooms to that id and
            // highlights every non-null loaded model.
            if (ZoomData.Id == null) 
                return;
            
            var allVisibleIds = DataModels.Where(dm => dm is not null)
                            .Select(dm => dm.Id.ToString() as string)
                            .ToList();

            await Graph.ZoomAndHighlightDataPointsAsync(ZoomData.Id, allVisibleIds);
        }

        private async Task OnGenerateReferenceClicked()
        {
            var dataModelIds = DataModels.Where(dm => dm is not null)
                .Select(dm => dm!.Id.ToString() as string)
                .ToList();
            await GenerateReferenceAsync(dataModelIds);
        }
    
        /// <summary>
        /// An empty id list, or ids matching no loaded model, return without raising ExitEvent.
        /// Otherwise ExitEvent fires after the reference is written or after the error
        /// notification.
        /// </summary>
        public async Task GenerateReferenceAsync(List<string> dataModelIds)
        {
            if (!dataModelIds.Any())
                return;

            try
            {
                var selectedDataModels = DataModels.Where(dm => dm is not null 
                                                                 && dataModelIds.Contains(dm.Id.ToString())).ToList();
                if (!selectedDataModels.Any())
                    return;

                // The reference is written into the "data" folder under the storage base path,
                // with the name "ComparisonReference".
                var dataFolderPath = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "data");

                // A single-step, cancelable progress notification; progress[0] is handed to the
                // processor so it reports into that one step.
                var (notification, progress, progressTexts) = NotificationService.NotifyProgress(
                    this, 
                    "Generating Reference",
                    "Processing cut files and creating statistical reference...",
                    steps: 1, 
                    isCancelable: true);

                progressTexts[0].UpdateText("Creating reference file from selected cuts...");
                
                await ReferenceCutProcessor.GenerateReferenceCutFileFromDataModelsAsync(
                    selectedDataModels, 
                    dataFolderPath, 
                    "ComparisonReference", 
                    progress[0]);
                
                notification.Close();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(this, "Error", $"Failed to create reference file: {ex.Message}");
            }
            
            await ExitEvent.InvokeAsync();
        }

        private async Task OnExportDataClicked()
        {
            if (!_selectedDataModelIds.Any())
                return;

            // The delimiter falls back to ";" when the preference is unset. Every header and field
            // is wrapped in double quotes, one line per model, so with ";" a row reads "A";"B".
            var delimiter = Preferences.Get<string>(PreferenceKeys.ExportDelimiter) ?? ";";
            var nl = Environment.NewLine;

            // Models come out in list order, not in the order they were selected.
            var selectedDataModels = DataModels
                .Cast<BrameNiaDataModel>()
                .Where(dm => _selectedDataModelIds.Contains(dm.Id.ToString()))
                .ToList();

            var sb = new StringBuilder();
            
            // Append headers with quotes
            sb.Append(String.Join(delimiter, Headers.Select(h => $"\"{h}\"")));
            sb.Append(nl);

            foreach (var model in selectedDataModels)
            {
                // Quote each field
                sb.Append(String.Join(delimiter, GetFieldsForModel(model)
                    .Select(field => $"\"{field}\"")));
                sb.Append(nl);
            }

            // A non-empty result string from the download is shown to the user as a notification.
            var exportResult = await DownloadFileAsync("comparison_export.txt", sb.ToString());
            if (!string.IsNullOrEmpty(exportResult))
                NotificationService.Notify(this, "Export", exportResult);
        }

        private async Task OnRemoveSelectedDataModels()
        {
            if (!_selectedDataModelIds.Any())
                return;

            var selectedIds = _selectedDataModelIds.ToList();
            var removed = new List<(BrameNiaDataModel, int)>();
                
            foreach (var id in selectedIds)
            {
                // Ids that are not valid GUIDs, or that are no longer in the list, are skipped.
                if (!Guid.TryParse(id, out var guidId)) 
                    continue;
                var index = _dataModels.FindIndex(d => d.Id == guidId);
                if (index < 0) 
                    continue;
                // The index is taken after earlier removals in the same batch. Example with items
                // 0..6 and 2 and 5 selected: 2 is recorded at index 2, the list shrinks, then 5 is
                // recorded at index 4. Undo reinserts in reverse order, 4 then 2, which restores
                // the original positions.
                removed.Add((_dataModels[index], index));
                if (index < _dataModels.Count)
                    _dataModels.RemoveAt(index);
            }

            if (!removed.Any()) 
                return;

            // A new removal clears the redo stack, since its entries refer to an earlier state of
            // the list.
            _deletedDataModelsHistory.Push(removed);
            _redoHistory.Clear();
            _selectedDataModelIds.Clear();
            await RefreshAll();
        }

        private async Task OnUndoRemove()
        {
            if (!CanUndo()) 
                return;

            var lastRemoval = _deletedDataModelsHistory.Pop();
            foreach (var (model, index) in Enumerable.Reverse(lastRemoval))
            {
                // An index past the end appends the model instead of throwing.
                if (index <= _dataModels.Count)
                    _dataModels.Insert(index, model);
                else
                    _dataModels.Add(model);
            }
            _redoHistory.Push(lastRemoval);

            await RefreshAll();
        }

        private async Task OnRedoRemove()
        {
            if (!CanRedo()) return;

            var toRemove = _redoHistory.Pop();
            var removed = new List<(BrameNiaDataModel, int)>();
                
            foreach (var (model, _) in toRemove)
            {
                // Models are looked up by id again and their current indices are recorded in a new
                // entry, so a later undo puts them back where they were before this redo.
                var index = _dataModels.FindIndex(d => d.Id == model.Id);
                if (index < 0) continue;
                removed.Add((_dataModels[index], index));
                _dataModels.RemoveAt(index);
            }

            _deletedDataModelsHistory.Push(removed);
            await RefreshAll();
        }

        private async Task OnOutlierDetectionClicked()
        {
            // At least four models must be selected. Models whose cut file is missing are skipped
            // below, so the loaded count is checked again before detection.
            if (_selectedDataModelIds.Count < 4)
                return;

            var getFilePath = OutlierDetector.GetCutFilePathFromGroup(DataModels.Cast<BrameNiaDataModel>()
                .Where(dm => _selectedDataModelIds.Contains(dm.Id.ToString()))
                .ToList());

            var dataModelsList = DataModels.Where(dm => dm is not null && _selectedDataModelIds.Contains(dm.Id.ToString())).ToList();
            List<(BrameNiaDataModel? Dm, CutData Cut, List<(TimeSpan Time, double Load, double Position, double Feedrate, double RPM)> Data)> cutsToOutlierDetect = [];
            var cutProcessor = await LoaderRegistry.GetCutProcessor();

            for (var dataModelIndex = 0; dataModelIndex < dataModelsList.Count; ++dataModelIndex)
            {
                var dataModel = dataModelsList[dataModelIndex];
                // getFilePath maps a cut of the group to its file path; a null path or a missing
                // file skips the model.
                var filePath = getFilePath(dataModel.Cut);

                if (filePath == null || !await FileProvider.FileExistsAsync(filePath))
                {
                    continue;
                }
                
                var fileResult = await FileProvider.ReadFileAsync(filePath);

                var cutData = (await cutProcessor.LoadCutDataProcessParallelAsync(fileResult.Content, dataModel, false, System.Threading.CancellationToken.None))!;
                
                // Each sample is reduced to a tuple of time, Kienzle load, filtered spindle
                // position, feedrate and RPM for the detector.
                cutsToOutlierDetect.Add((dataModel, cutData, cutData.Samples.Select(s => (s.Time, s.KienzleLoad, s.FilterSpindlePosition, s.Feedrate, s.RPM)).ToList()));
            }

            if (cutsToOutlierDetect.Count <= 3) // Need at least four cuts to eliminate one
                return;
            
            // The returned values are indices into cutsToOutlierDetect, not into DataModels.
            var outliers = OutlierDetector.DetectKienzleFFT(cutsToOutlierDetect);

            if (!outliers.Any())
                return;

            var outliersBuilder = new StringBuilder("Outliers detected: ");
            // The selection is replaced by the outliers, so the removal call at the end removes
            // only them, as one undoable entry.
            _selectedDataModelIds.Clear();
            
            foreach (var index in outliers)
            {
                var tuple = cutsToOutlierDetect[index];
                // The data model stored with the cut is used, falling back to the one the cut data
                // carries.
                var dm = (tuple.Dm ?? tuple.Cut?.DataModel)!;

                outliersBuilder.Append(healthChecker.GetInfoString(dm)).AppendLine();

                _selectedDataModelIds.Add(dm.Id.ToString());
            }

            NotificationService.Notify(this, "Outliers Detected", outliersBuilder.ToString());

            await OnRemoveSelectedDataModels();
        }

        private bool IsDataModelSelected(string dataModelId) => _selectedDataModelIds.Contains(dataModelId);
        private bool HasSelectedDataModels() => _selectedDataModelIds.Any();
        private bool CanUndo() => _deletedDataModelsHistory.Any();
        private bool CanRedo() => _redoHistory.Any();
        private int SelectedCount() => _selectedDataModelIds.Count;
        
        [JSInvokable("OnKeyboardShortcut")]
        public async Task OnKeyboardShortcut(string action)
        {
            // Shortcut names are matched case-insensitively; unknown names are ignored.
            switch (action.ToLower())
            {
                case "delete":
                    await OnRemoveSelectedDataModels();
                    break;
                case "undo":
                    await OnUndoRemove();
                    break;
                case "redo":
                    await OnRedoRemove();
                    break;
            }
        }

        private async Task OnToolbarClick(string action)
        {
            // Toolbar action names must match exactly; unknown names are ignored.
            switch (action)
            {
                case "zoom":       await OnZoomClicked();  break;
                case "remove":     await OnRemoveSelectedDataModels();       break;
                case "undo":       await OnUndoRemove();        break;
                case "redo":       await OnRedoRemove();        break;
                case "reference":  await OnGenerateReferenceClicked(); break;
                case "export":     await OnExportDataClicked() ;   break;
                case "outlier":    await OnOutlierDetectionClicked(); break;
            }
        }
    }
}
