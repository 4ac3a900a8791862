/*
 * Further compare-viewer handlers that keep the Blazor state and the page's script module in step.
 * Each handler mirrors its change (hover, export, outliers, redo) into the module when it is
 * loaded, then re-renders through InvokeAsyncWithCulture. Script errors are written to the console
 * or ignored, so component state is still updated and rendered when a module call fails.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare
{
    public partial class ReportCompareViewer
    {
        private async Task ExportSelectedDataModels()
        {
            if (_selectedDataModelIds.Any())
            {
                // Only selected, non-null models with a non-blank file path are exported. When
                // none qualify, the method returns and the selection is kept.
                var filePathsToExport = DataModels
                    .Where(dm => dm != null && _selectedDataModelIds.Contains(dm.Id.ToString()))
                    .Select(dm => dm.FilePath)
                    .Where(fp => !string.IsNullOrWhiteSpace(fp))
                    .ToList();

                var numFilesToExport = filePathsToExport.Count;

                if (numFilesToExport == 0)
                    return;

                // One file goes through ExportFileAsync with openFolder false; two or more go
                // through ExportFilesAsync.
                if (numFilesToExport == 1)
                    await FileExporter.ExportFileAsync(filePathsToExport.First(), openFolder: false);
                else
                    await FileExporter.ExportFilesAsync(filePathsToExport);

                // After an export, both the selection and the last selected id are cleared.
                // ActiveStates.select is then called with no arguments, and a failure of that call
                // is ignored.
                _selectedDataModelIds.Clear();
                _lastSelectedDataModelId = null;

                if (_jsModule != null)
                {
                    try
                    {
                        await _jsModule.InvokeVoidAsync("ActiveStates.select");
                    }
                    catch (Exception)
                    {
                    }
                }

                await InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        private async Task OnHoverEnterDataModel(string dataModelId)
        {
            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("ActiveStates.highlight", dataModelId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error during data model hover: {ex.Message}");
                }
            }

            // The hovered id is set even if the script highlight failed.
            _hoveredDataModelId = dataModelId;
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        private async Task RunClusteringAndDisplayAsync()
        {
            // Clustering runs over all DataModels, not only the selection; the outlier ids are
            // stored and then sent to OutlierManager.set.
            var clusteringResult = await _outlierDetectionService.ProcessClusterAndDetectOutliers(DataModels);
            _outlierIds = clusteringResult.OutlierIds.ToArray();

            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("OutlierManager.set", _outlierIds);
                }
                catch
                {
                }
            }

            await InvokeAsyncWithCulture(StateHasChanged);
        }

        private async Task RedoDelete()
        {
            if (_redoHistory.Any())
            {
                var redoItems = _redoHistory.Pop();
                // The redo entry goes back onto the deletion stack as a copied list. Its models
                // are removed from DataModels by id, so the stored indices are not used here.
                _deletedDataModelsHistory.Push(redoItems.ToList());

                var redoIds = redoItems.Select(x => x.Item1.Id.ToString()).ToList();

                DataModels.RemoveAll(dm => dm != null && redoIds.Contains(dm.Id.ToString()));

                if (_jsModule != null)
                {
                    try
                    {
                        // The removed ids are sent to the script module as an array.
                        await _jsModule.InvokeVoidAsync("ActiveStates.removeDataModel", redoIds.ToArray());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error during redo operation: {ex.Message}");
                    }
                }

                await InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        private async Task OnHoverExitDataModel(string dataModelId)
        {
            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("ActiveStates.unhighlight", dataModelId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error during data model hover exit: {ex.Message}");
                }
            }

            // Only an exit for the model that is currently hovered clears the hover, so a late
            // exit event from an earlier model does not wipe a newer hover.
            if (_hoveredDataModelId == dataModelId)
            {
                _hoveredDataModelId = null;
                await InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        async Task OnDisplayFieldChange(ChangeEventArgs e)
        {
            // Values that are not strings are ignored.
            if (e.Value is string displayFieldKey)
            {
                _selectedDisplayFieldKey = displayFieldKey;

                await InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// Sets the hover without any script call.
        /// </summary>
        private async Task SetHoveredDataModel(string dataModelId)
        {
            _hoveredDataModelId = dataModelId;
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        private async Task ClearHoveredDataModel()
        {
            _hoveredDataModelId = null;
            await InvokeAsyncWithCulture(StateHasChanged);
        }

    }
}
