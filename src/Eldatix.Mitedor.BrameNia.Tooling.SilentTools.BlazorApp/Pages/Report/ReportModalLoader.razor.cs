/*
 * Loads a report's data model from the path passed in as a parameter. When the model names a
 * reference cut, it also loads that reference model through the record database, then prepares the
 * model's points of interest and lets the user crop it. Assigning a different value to FilePath
 * starts each load. OnParametersSet and the crop handler go through that setter, and
 * UpdateReferenceCut calls LoadDatamodel directly. Loading runs on the renderer's context and
 * reports progress into two fields that Progress adds together. Load and crop failures are logged
 * and shown as notifications instead of being rethrown.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Components;

using Eldatix.Mitedor.Common.Logging;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Progress;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

using System.Net;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    /// <summary>
    /// This class represents a data structure for managing data loading and displaying progress for the client.
    /// </summary>
    public partial class ReportModalLoader : SubscribingComponent
    {
        /// <summary>
        /// Gets or sets the URL of the report.
        /// </summary>
        [Parameter] public string ReportURL { get; set; } = string.Empty;
        [Parameter] public EventCallback ExitEvent { get; set; }
        [Parameter] public EventCallback DeleteEvent { get; set; }
        [Inject] private IRecordDatabase RecordDatabase { get; set; }
        [Inject] private INotificationService NotificationService { get; set; }
        private string _filePath = string.Empty;
        private string FilePath
        {
            get { return _filePath; }
            // The inequality check means that assigning the current path again does nothing. The
            // crop handler clears the backing field first so that the same path still triggers a
            // reload.
            set { if (_filePath != value) { _filePath = value; LoadDatamodel(); } }
        }

        Guid componentId = Guid.NewGuid();
        IProgress<double> DataModelLoadingProgress;
        IProgress<double> DataModelReferenceLoadingProgress;
        IProgress<double> CropProgress = null!;
        private double cropProgress { get; set; } = 0;

        public ReportModalLoader()
        {
        }

        BrameNiaDataModel CurrentDataModel = null!;
        BrameNiaDataModel CurrentReferenceDataModel = null!;
        bool isCropping = false;
       
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // A non-empty ReportURL is used as it is. Because the setter compares values, a
            // parameter update that leaves the URL unchanged does not reload the model.
            FilePath = ReportURL != string.Empty ? ReportURL : WebUtility.UrlDecode(ReportURL);
        }
        void UpdateReferenceCut()
        {
            // Assigns a fresh Guid, then reloads from the current FilePath without going through
            // the setter's comparison.
            componentId = Guid.NewGuid();
            LoadDatamodel();
        }
        private async void CropEventHandler(TimeSpan startTime, TimeSpan endTime)
        {
            // Stays true for the whole crop. It is reset further down whether the trim succeeds or
            // its exception is caught.
            isCropping = true;
            // Each progress report stores the value in cropProgress and asks for a re-render, so
            // the crop progress is shown while the trim runs.
            CropProgress = new Progress<double>(p =>
            {   
                cropProgress = p;
                InvokeAsyncWithCulture(StateHasChanged);
            });

            try
            {
                // Trims the loaded model to the window from startTime to endTime and rebuilds its
                // automatic points of interest. The returned result is only written to the log.
                var result = await CurrentDataModel.TrimAndRecreateAutoPointsOfInterestsAsync(startTime, endTime, CropProgress);

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Finish trimming. Save result: {0}", result);
                }

                if (RecordDatabase.Contains(CurrentDataModel))  // Will not be true for imported reports until they have been saved the first time
                {
                    await RecordDatabase.UpsertDataModelAsync(CurrentDataModel);
                }
            }
            catch (Exception exc)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Report cropping from path = \"{0}\". {1}", FilePath, exc);
                }
                // The exception is not rethrown. Execution continues to the reset and reload
                // below, so the view returns to the non-cropping state.
                NotificationService.Notify(this, "Error", $"Report cropping from path = \"{FilePath}\". Exception: {exc}");
            }
            isCropping = false;
            await InvokeAsyncWithCulture(StateHasChanged);
            // Reloads the same path after cropping. For example, with FilePath "a.rep", the value
            // is saved, the backing field becomes empty, and "a.rep" is assigned back. The setter
            // then sees a change and calls LoadDatamodel.
            var current = FilePath;
            _filePath = string.Empty;
            FilePath = current;
        }

        /// <summary>
        /// Loads the data model on the renderer's synchronization context.
        /// </summary>
        private void LoadDatamodel()
        {
            // The work is queued with InvokeAsync and not awaited, so LoadDatamodel returns before
            // loading finishes. Its errors surface only through the catch below.
            InvokeAsync(async () =>
            {
                try
                {
                    var path = FilePath ?? string.Empty;

                    // Both progress reporters are created anew on each load. Their callbacks write
                    // ProgressPrimary and ProgressReference and request a re-render.
                    DataModelLoadingProgress = new Progress<double>(progress =>
                    {
                        ProgressPrimary = progress;
                        InvokeAsyncWithCulture(StateHasChanged);
                    });

                    DataModelReferenceLoadingProgress = new Progress<double>(p => 
                    {
                        ProgressReference = p;
                        InvokeAsyncWithCulture(StateHasChanged);
                    });

                    CurrentDataModel = await SilentToolsDataModelExtensions.LoadDataModelFromFileAsync(path, DataModelLoadingProgress);

                    // A null model produces a notification and skips the reference and
                    // points-of-interest steps. The re-render at the end of the try block still
                    // runs.
                    if (CurrentDataModel is null)
                    {
                        NotificationService.Notify(this, "Error", $"Could not load data model from path = \"{FilePath}\".");
                    }
                    else
                    {
                        await CurrentDataModel.PopulateMissingPropertiesAsync().ConfigureAwait(false);

                        if (CurrentDataModel.ReferenceDataModelId is not null)
                        {
                            // Looks up the record whose CutId equals the model's
                            // ReferenceDataModelId and uses the first match. The reference model
                            // is then loaded from that record's Path.
                            var referenceFromList = RecordDatabase.Find(x => x.CutId == CurrentDataModel.ReferenceDataModelId).FirstOrDefault();
                            if (referenceFromList is not null)
                            {
                                CurrentReferenceDataModel = await SilentToolsDataModelExtensions.LoadDataModelFromFileAsync(referenceFromList.Path, DataModelReferenceLoadingProgress);
                                await CurrentReferenceDataModel.PopulateMissingPropertiesAsync().ConfigureAwait(false);
                            }
                            else
                            {
                                if (Log.CheckLogLevel(LogLevel.Verbose))
                                {
                                    Log.Write(LogLevel.Verbose, $"Cannot find reference cut in recording database. FilePath = \"{FilePath}\".");
                                }
                            }
                        }
                        else
                        {
                            if (Log.CheckLogLevel(LogLevel.Verbose))
                            {
                                Log.Write(LogLevel.Verbose, $"No reference data model in the current data model. FilePath = \"{FilePath}\".");
                            }
                        }

                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Start loading auto points of interests.");
                        }

                        // A non-empty error string is shown as a notification. The model is kept
                        // loaded rather than discarded.
                        var errorString = await CurrentDataModel.LoadOrCreateAllPointsOfInterestsNeededForReportAsync().ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(errorString))
                        {
                            NotificationService.Notify(this, "Error", errorString);
                        }
                    }

                    await InvokeAsyncWithCulture(StateHasChanged);
                }
                catch (Exception exc)
                {
                    // Re-renders first so that the view reflects whatever state loading reached
                    // before the failure, then logs the error and notifies the user.
                    await InvokeAsyncWithCulture(StateHasChanged);
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Report loading from path = \"{0}\". {1}", FilePath, exc);
                    }
                    NotificationService.Notify(this, "Error", $"Report loading from path = \"{FilePath}\". Exception: {exc}");
                }
            });
        }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        double ProgressPrimary { get; set; } = 0;
        /// <summary>
        /// Progress is the sum of this value and ProgressPrimary. For example, a primary load at
        /// 0.6 and a reference load at 0.3 give a Progress of 0.9.
        /// </summary>
        double ProgressReference { get; set; } = 0;

        /// <value>
        /// The progress property represents a double value that indicates the progress.
        /// </value>
        double Progress => ProgressPrimary + ProgressReference;
    }
}
