using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare;

// The toolbar and the display-field list of the compare view. The copy in ReportCompareViewer.GraphZoomToolbar.razor.cs
// is written against another graph and cut data model (Graph, ZoomData, CutData, LoaderRegistry) and stays out.
public partial class ReportCompareViewer
{
    private bool HasSelectedDataModels() => _selectedDataModelIds.Any();

    private int SelectedCount() => _selectedDataModelIds.Count;

    private async Task OnToolbarClick(string action)
    {
        switch (action)
        {
            case "zoom": await ResetAutoscale(); break;
            case "remove": await RemoveSelectedDataModels(); break;
            case "undo": await OnUndoClicked(); break;
            case "redo": await OnRedoClicked(); break;
            case "export": await ExportSelectedDataModels(); break;
            case "outlier": await RunClusteringAndDisplayAsync(); break;
            case "reference": await GenerateReferenceAsync(); break;
        }
    }

    /// <summary>
    /// Lists the metadata fields that hold a value in at least one of the compared data models.
    /// </summary>
    private void ComputeAvailableDisplayFields()
    {
        _availableDisplayFields.Clear();
        var models = DataModels.Where(dm => dm is not null).ToList();

        foreach (var (key, label, getter) in GetStaticFieldDescriptors())
        {
            if (models.Any(m => !IsEmptyValue(getter(m))))
                _availableDisplayFields.Add((key, label));
        }

        var customKeys = models.Where(m => m.Process?.CustomFields is not null)
            .SelectMany(m => m.Process.CustomFields.Where(kv => !IsEmptyValue(FormatOrNA(kv.Value))).Select(kv => kv.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k);
        foreach (var key in customKeys)
            _availableDisplayFields.Add(($"Custom.{key}", key));
    }

    /// <summary>
    /// Writes a statistical reference cut file from the compared data models into the data folder and closes the view.
    /// </summary>
    private async Task GenerateReferenceAsync()
    {
        var dataModels = DataModels.Where(dm => dm is not null).ToList();
        if (!dataModels.Any())
            return;

        try
        {
            var dataFolderPath = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "data");
            var (notification, progress, progressTexts) = NotificationService.NotifyProgress(this, "Generating Reference",
                "Processing cut files and creating statistical reference...", ClientBackend.Notifications.NotificationPriority.Info, 1);
            progressTexts[0].UpdateText("Creating reference file from selected cuts...");
            await ReferenceCutProcessor.GenerateReferenceCutFileFromDataModelsAsync(dataModels, dataFolderPath, "ComparisonReference", progress[0]);
            notification.Close();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(this, "Error", $"Failed to create reference file: {ex.Message}");
        }

        await ExitEvent.InvokeAsync();
    }
}
