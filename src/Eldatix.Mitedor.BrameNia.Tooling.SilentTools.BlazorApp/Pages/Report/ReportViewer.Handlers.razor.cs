/*
 * Handles the page's user actions and rebuilds the graph from the loaded data model.
 * HandleOpenFile copies an unmanaged cut file into storage and imports it into RecordDatabase.
 * HandleClose applies an edited point of interest, sends a new one to the JS graph and saves the
 * model. UpdateGraphFromLiveDataAsync rebuilds displayedDataSeries and hands it to
 * BuildGraphBatchDataAsync and SendIncrementalAsync. Graph updates wait for _moduleReadyTcs and
 * run one at a time under _graphUpdateLock. The loading flag, together with StateHasChanged,
 * drives what the page renders while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;


using System.Transactions;
using Microsoft.AspNetCore.Components.Rendering;
using LiteDB;
using Eldatix.Mitedor.BrameNia.Blazor.Components;



using Microsoft.AspNetCore.Components.Routing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
{
    /// <summary>
    /// Acts only when a data model is loaded and isManaged is false. The model's file is copied to
    /// "&lt;ShortFileName&gt;.cut" in the storage data folder, overwriting any earlier copy, then
    /// read back with progress reporting and upserted into RecordDatabase. isManaged is then set
    /// from whether the database holds the model, so a later call skips the import.
    /// </summary>
    private async Task HandleOpenFile()
    {
        loading = true;

        await InvokeAsyncWithCulture(StateHasChanged);

        if (DataModel != null)
            if (!isManaged)
            {
                var cutFile = StoragePathProvider.GetPathForFile(DataModel.ShortFileName + ".cut", "data");
                try
                {
                    // A failed copy is logged and ends the import before anything is read.
                    File.Copy(DataModel.FilePath, cutFile, true);
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.Error, "ReportViewer Could not import file: {0}", ex.Message);
                    loading = false;
                    return;
                }

                // Progress<double> posts each report through the synchronization context captured
                // when it is created, and every report re-renders the page to show the new value.
                IProgress<double> p = new Progress<double>((p) =>
                {
                    _dataModelLoadingProgress = p;
                    InvokeAsyncWithCulture(StateHasChanged);
                });

                try
                {
                    var dataModel = await CutFileOperations.ReadAllFromFileAsync(cutFile, p);
                    await RecordDatabase.UpsertDataModelAsync(dataModel);

                    isManaged = RecordDatabase.Contains(dataModel);
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.Error, "ReportViewer Could not import file: {0}", ex.Message);
                }
                finally
                {
                    loading = false;

                    await InvokeAsyncWithCulture(StateHasChanged);
                }
            }
    }


    /// <summary>
    /// Closes the point-of-interest dialog and, when saving, copies the edited name and description
    /// onto ActivePointOfInterest. A point whose Id is not yet in PointsOfInterest is added and, if
    /// a matching data type id is found, sent to the JS PoiManager without awaiting; an existing
    /// point is only updated in place. In both cases the model is then saved through
    /// CutFileOperations.SaveAsync. A point without a timestamp is not saved, and
    /// ActivePointOfInterest is cleared whatever the outcome.
    /// </summary>
    public async void HandleClose(bool ShouldBeSaved)
    {
        ModalAddPOI?.Close();

        if (ShouldBeSaved && ActivePointOfInterest is not null)
        {
            if (ActivePointOfInterest.Timestamp is not null)
            {
                ActivePointOfInterest.Name = poiName;
                ActivePointOfInterest.Description = poiDescription;

                if (PointsOfInterest.Where(point => point.Id == ActivePointOfInterest.Id).Count() == 0)
                {
                    PointsOfInterest.Add(ActivePointOfInterest);

                    // The point's DataSeriesId may hold either a description's DataSeriesId or its
                    // DataTypeId, so both are compared. The DataTypeId of the first match is what
                    // the graph uses to place the point.
                    var seriesId = _dataModel?.DataDescriptions
                        .Where((DataDescription d) => d.DataSeriesId is not null && d.DataSeriesId == ActivePointOfInterest.DataSeriesId || d.DataTypeId is not null && d.DataTypeId == ActivePointOfInterest.DataSeriesId)
                        .Select((DataDescription d) => d.DataTypeId)
                        .FirstOrDefault();

                    if (seriesId is not null)
                    {
                        if (module is not null)
                            _ = module.InvokeVoidAsync("PoiManager.add", new object[] { seriesId.ToString(), ActivePointOfInterest.Id, GetTotalMillisecondsFromTimespan(ActivePointOfInterest.Timestamp).ToString(), ActivePointOfInterest.Name, ActivePointOfInterest.Description });
                    }
                }

                await CutFileOperations.SaveAsync(DataModel);
            }
        }
        ActivePointOfInterest = null;
    }




    /// <summary>
    /// Waits until the JS module is ready, then takes _graphUpdateLock so only one rebuild runs at
    /// a time. The outer finally resets _drawScheduled to 0 on every exit, including the early
    /// return without a model, so a new draw can be scheduled afterwards.
    /// </summary>
    private async Task UpdateGraphFromLiveDataAsync()
    {


        try
        {
            if (_dataModel is null)
                return;
            await _moduleReadyTcs.Task;

            await _graphUpdateLock.WaitAsync();

            try
            {
                LocalDataTransferProgress = 0d;
                // The series list is rebuilt on every call. Deflection comes first, then two
                // series that depend on the tool type id for each of two tool type ids, then
                // chatter and temperature. Temperature comes after the others, and
                // BuildGraphBatchDataAsync counts the series before it as the zoom factor.
                displayedDataSeries = new List<ReportDataSerie>()
                {
                    new ReportDataSerie ((string)R["LiveView_WidgetDeflection.Title"], "1b96900f-70d3-4e32-b843-44029f8133a9", new ReportColor(255, 0, 0, 1), UnitType.Length, false, 0, false),

                };

                if (_dataModel.Tool.ToolTypeId == Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))
                {
                    displayedDataSeries.Add(new ReportDataSerie((string)R["LiveView_WidgetLoad.Title"], "ef45eeef-d42c-47a2-abf9-111f337904c2", new ReportColor(233, 30, 99, 1), UnitType.Percentage, false, 0, false));
                    displayedDataSeries.Add(new ReportDataSerie((string)R["LiveView_SurfaceRoughnessBar.Text"], "0a579244-3b90-41db-a99d-f8e049c76f19", new ReportColor(48, 206, 191, 1), UnitType.Percentage, false, 0, false));
                }
                else if (_dataModel.Tool.ToolTypeId == Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7"))
                {
                    displayedDataSeries.Add(new ReportDataSerie((string)R["Measurement_Force"], "628beae8-71c0-407e-9d01-37ce25220439", new ReportColor(233, 30, 99, 1), UnitType.Force, false, 0, true));
                    displayedDataSeries.Add(new ReportDataSerie((string)R["Common_Intensity"], "0a579244-3b90-41db-a99d-f8e049c76f20", new ReportColor(48, 206, 191, 1), UnitType.Percentage, false, 0, false));
                }

                displayedDataSeries.Add(new ReportDataSerie((string)R["Common_Chatter"], "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", new ReportColor(254, 128, 12, 1), UnitType.Percentage, false, 0, false));
                displayedDataSeries.Add(new ReportDataSerie((string)R["LiveView_WidgetTemperature.Title"], "41b00061-2d9e-4438-8f6a-1491d6f12611", new ReportColor(160, 140, 100, 1), UnitType.Temperature, true, 0, false));


                // Three data types can have several descriptions. Each description becomes its own
                // entry, named by its Description (empty when null), with an index counting 0, 1,
                // 2 within that type. The index is reset before the next type, and
                // BuildGraphBatchDataAsync uses it to pick the series from that type's list.
                int dataSeriesIndex = 0;

                foreach (var d in _dataModel.DataDescriptions.Where((DataDescription dd) => dd.DataTypeId is not null &&
                    dd.DataTypeId == Guid.Parse("ea9da2c8-ab55-4a3f-8d1e-b31e35105715"))
                )
                {
                    string name = d.Description is null ? string.Empty : d.Description;
                    displayedDataSeries.Add(new ReportDataSerie(name, "ea9da2c8-ab55-4a3f-8d1e-b31e35105715", new ReportColor(255, 255, 255, 1), UnitType.Length, false, dataSeriesIndex++, false));
                }
                dataSeriesIndex = 0;
                foreach (var d in _dataModel.DataDescriptions.Where((DataDescription dd) => dd.DataTypeId is not null &&
                    dd.DataTypeId == Guid.Parse("9d5e1d78-827f-4902-ae2d-5775453987bb")))
                {
                    string name = d.Description is null ? string.Empty : d.Description;
                    displayedDataSeries.Add(new ReportDataSerie(name, "9d5e1d78-827f-4902-ae2d-5775453987bb", new ReportColor(255, 127, 127, 1), UnitType.Unknown, false, dataSeriesIndex++, false));
                }
                dataSeriesIndex = 0;
                foreach (var d in _dataModel.DataDescriptions.Where((DataDescription dd) => dd.DataTypeId is not null &&
                    dd.DataTypeId == Guid.Parse("a6325034-1e18-4244-b06e-bd3b3eedbd32")))
                {
                    string name = d.Description is null ? string.Empty : d.Description;
                    displayedDataSeries.Add(new ReportDataSerie(name, "a6325034-1e18-4244-b06e-bd3b3eedbd32", new ReportColor(127, 255, 127, 1), UnitType.Unknown, false, dataSeriesIndex++, false));
                }


                // Sets loading and re-renders unless both loading and isLoading are already true.
                if (!loading || (loading && !isLoading))
                {
                    loading = true;
                    await InvokeAsyncWithCulture(StateHasChanged);
                }

                try
                {
                    var data = await BuildGraphBatchDataAsync();

                    if (module is not null)
                    {
                        await SendIncrementalAsync(data);
                        // The zoom factor from the batch is applied first and then clamped to the
                        // number of active series.
                        zoomFactor = data.ZoomFactor;
                        ClampZoomFactorToActiveSeries();
                    }
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Failed to update graph: {0}", ex.Message);

                    NotificationService.Notify(this, "Error", "Failed to load graph data", null, default);
                }
                finally
                {
                    loading = false;
                    await InvokeAsyncWithCulture(StateHasChanged);
                }
            }
            finally
            {
                // Runs even after a failure, so the lock is always released for the next update.
                _dataModelLoadingProgress = PROGRESS_CROSSOVER;
                LocalDataTransferProgress = 100.0d;
                _graphUpdateLock.Release();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _drawScheduled, 0);
        }
    }

    /// <summary>
    /// Toggles autoscale in the JS ToggleManager, which returns the new state, and stores that
    /// state in the session settings, which are then saved. isAutoscaleToggling is true while this
    /// runs. When the module is gone, the stored state does not change.
    /// </summary>
    private async void UpdateAutoscaleAsync()
    {
        isAutoscaleToggling = true;

        if (module is not null)
        {
            isAutoscaleActive = await module.InvokeAsync<bool>("ToggleManager.toggle", new object[] { "autoScale" });

            sessionService.SessionSettings.ReportIsAutoscale = isAutoscaleActive;
            await sessionService.SaveAsync();
        }

        isAutoscaleToggling = false;

        await InvokeAsyncWithCulture(StateHasChanged);
    }
}
