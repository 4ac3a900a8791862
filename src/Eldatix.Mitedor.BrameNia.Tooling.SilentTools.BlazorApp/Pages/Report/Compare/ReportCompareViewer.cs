/*
 * Removes, restores and re-removes the selected data models in the comparison, and toggles the
 * metadata pane and the zoom. A removal pushes a group of (model, original index) pairs onto
 * `_deletedDataModelsHistory` and clears `_redoHistory`. Undo pops that group, pushes it onto
 * redo, and reinserts the models. Redo pops from redo, pushes back onto undo, and removes the
 * models again. Each step mirrors the change into the JS graph through ActiveStates calls, catches
 * JS errors so the button still works, and re-renders; undo and redo also rerun clustering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare
{
    public partial class ReportCompareViewer : SubscribingComponent, IAsyncDisposable
    {
        #region Private Methods

        private bool CanRemoveSelectedDataModels() => _selectedDataModelIds.Any();

        private async Task RemoveSelectedDataModels()
        {
            if (!CanRemoveSelectedDataModels()) return;

            // KRITISCH: Lösche Redo-History bei neuer Aktion (normale Undo/Redo Semantik)
            _redoHistory.Clear();

            // 1. Prepare data & History Before
            var deletedWithIndex = new List<(BrameNiaDataModel Model, int Index)>();
            // The selection is copied because `_selectedDataModelIds` is cleared at the end, and
            // the loop must not depend on it.
            var selectedIds = _selectedDataModelIds.ToList();

            foreach (var id in selectedIds)
            {
                // The index is taken from the full list before anything is removed, so undo can
                // put each model back at its old position. Ids no longer present are skipped.
                int index = DataModels.FindIndex(dm => dm?.Id.ToString() == id);
                if (index >= 0 && DataModels[index] is { } model)
                {
                    deletedWithIndex.Add((model, index));
                }
            }

            // One stack entry holds one removal, so a single undo restores every model removed
            // together.
            _deletedDataModelsHistory.Push(deletedWithIndex);

            // 2. Update Data (C# Level)
            DataModels.RemoveAll(dm => selectedIds.Contains(dm?.Id.ToString() ?? ""));

            // 3. GRAPHICS & JS CALLS FIRST
            if (_jsModule != null)
            {
                // we use try-catch so empty canvas not crash the button
                try
                {
                    // The JS graph is updated after the C# list so both show the same set; an
                    // error here leaves the C# removal in place.
                    await _jsModule.InvokeVoidAsync("ActiveStates.removeDataModel", selectedIds.ToArray());
                }
                catch { /* Error occures if canvas is empty */ }
            }

            // 4. Finishing UI & State
            _selectedDataModelIds.Clear();
            await InvokeAsyncWithCulture(StateHasChanged);
        }
        private bool CanUndo() => _deletedDataModelsHistory.Any();

        private async Task OnUndoClicked()
        {
            if (!CanUndo()) return;

            // 1. Werte mit Typ-Annotation deklarieren (Tuple)
            List<(BrameNiaDataModel Model, int Index)> lastDeletedGroup = _deletedDataModelsHistory.Pop();

            // 2. Push to Redo History
            List<(BrameNiaDataModel Model, int Index)> stateBeforeUndo = lastDeletedGroup.ToList();
            _redoHistory.Push(stateBeforeUndo);

            // 3. Restore to C#-Liste
            List<BrameNiaDataModel> newList = new List<BrameNiaDataModel>(DataModels);
            // Sorting ascending keeps the saved indices valid. For example, B (index 1) and D
            // (index 3) removed from [A,B,C,D,E] leave [A,C,E]; inserting B at 1 gives [A,B,C,E],
            // then D at 3 gives [A,B,C,D,E].
            List<(BrameNiaDataModel Model, int Index)> sortedToRestore = lastDeletedGroup.OrderBy(x => x.Item2).ToList();

            foreach (var (Model, Index) in sortedToRestore)
            {
                BrameNiaDataModel model = Model;
                int originalIndex = Index;
                // If the list has shrunk since the removal, the index is clamped to the end so
                // `Insert` does not throw.
                int safeIndex = Math.Min(originalIndex, newList.Count);

                newList.Insert(safeIndex, model);
            }

            // 4. UI & JS Update
            DataModels.Clear();
            // The same list instance is cleared and refilled rather than replaced, so any holder
            // of the `DataModels` reference sees the restored order.
            DataModels.AddRange(newList);

            if (_jsModule != null)
            {
                try
                {
                    string[] ids = lastDeletedGroup.Select(x => x.Item1.Id.ToString()).ToArray();
                    await _jsModule.InvokeVoidAsync("ActiveStates.addDataModel", ids);
                }
                catch (Exception ex) { Console.WriteLine($"Error during undo operation: {ex.Message}"); }
            }
            // Clustering runs again because the set of compared models has changed.
            await RunClusteringAndDisplayAsync();
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Redo: Stellt die zuletzt rückgängig gemachte Löschung wieder her
        /// </summary>
        private async Task OnRedoClicked()
        {
            if (!CanRedo()) return;

            // 1. Hole den letzten Redo-Zustand
            var lastRedoGroup = _redoHistory.Pop();

            // 2. Zurück zur Undo-Historie
            _deletedDataModelsHistory.Push(lastRedoGroup.ToList());

            // 3. Lösche die Modelle wieder aus der Liste
            var group = lastRedoGroup.OrderBy(x => x.originalIndex).ToList();
            // `Remove` drops the first equal model instance, so redo removes the exact models the
            // undo restored.
            foreach (var (Model, _) in group)
            {
                BrameNiaDataModel model = Model;
                DataModels.Remove(model);
            }

            // 4. UI & JS Update
            if (_jsModule != null)
            {
                try
                {
                    string[] ids = group.Select(x => x.Item1.Id.ToString()).ToArray();
                    await _jsModule.InvokeVoidAsync("ActiveStates.removeDataModel", ids);
                }
                catch (Exception ex) { Console.WriteLine($"Error during redo operation: {ex.Message}"); }
            }

            await RunClusteringAndDisplayAsync();
            await InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Prüft, ob eine Redo-Operation möglich ist
        /// </summary>
        private bool CanRedo() => _redoHistory.Any();

        private async Task ToggleMetadata()
        {
            _isMetadataExpanded = !_isMetadataExpanded;
            // Not awaited: the re-render is queued and the method returns at once.
            InvokeAsyncWithCulture(StateHasChanged); // Seite neu zeichnen
        }
        /// <summary>
        /// Setzt den Zoom der Zeichenfläche zurück
        /// </summary>
        private async Task ResetAutoscale()
        {
            if (_jsModule != null)
            {
                try
                {
                    // The zoom is reset only inside the JS canvas; the data is untouched.
                    await _jsModule.InvokeVoidAsync("Canvas.resetZoom");
                    await InvokeAsyncWithCulture(StateHasChanged);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error during autoscale toggle: {ex.Message}");
                }
            }
        }

        #endregion
    }
}
