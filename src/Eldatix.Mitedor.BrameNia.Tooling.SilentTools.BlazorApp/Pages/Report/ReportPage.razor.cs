/*
 * Shows a tile listing recordings and opens a fullscreen modal with the report for one recording,
 * picked either from the list or from the route segment. Picking an entry sets
 * ActiveRecordingIndex, whose setter derives ActiveUrl, whose setter in turn decides whether the
 * modal is shown and queues a re-render, so the modal only appears when the file exists on disk.
 * The modal's delete path can first clear other recordings' links to the active one, then removes
 * its file and database entry. Leaving the modal navigates back to the bare route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    [Route("/reportpage")]
    [Route("/reportpage/{ReportUrl?}")]
    public class ReportPage : SubscribingComponent
    {
        private Modal? ReportModal;
        [Inject]
        public INotificationService NotificationService { get; set; } = null!;
        /// <summary>
        /// Set only by ActiveUrl's setter and cleared on exit or delete; BuildRenderTree emits the
        /// modal block only while it is true.
        /// </summary>
        bool IsModalActive { get; set; }

        [Parameter]
        public string ReportUrl { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diffing can match frames between
            // renders; the conditional modal block uses its own range, so it never shares numbers
            // with the tile.
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "InfoURL", "report");
            builder.AddComponentParameter(2, "CssClass", "grs-1 gcs-1 gre-end gce-end p-0");
            builder.AddComponentParameter(3, "TitleCss", "m-3 mb-1");
            builder.AddComponentParameter(4, "Title", (string)R["PageTitle_Report"]);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(tileContent =>
            {
                tileContent.OpenComponent<ReportList>(6);
                tileContent.AddComponentParameter(7, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, SetActiveUrl));
                tileContent.AddComponentParameter(8, "IsCompareAvailable", true);
                tileContent.CloseComponent();
            }));
            builder.CloseComponent();

            if (IsModalActive)
            {
                builder.OpenComponent<Modal>(9);
                builder.AddComponentParameter(10, "BackgroundClickEvent", EventCallback.Factory.Create(this, OnModalExit));
                builder.AddComponentParameter(11, "IsLightDismissEnabled", true);
                builder.AddComponentParameter(12, "ModalSize", ModalSize.Fullscreen);
                builder.AddComponentParameter(13, "CssClass", "fullscreenspacer");
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(modalContent =>
                {
                    // A non-empty ReportUrl means the page was opened through the route, and in
                    // that case the loader is given no DeleteEvent callback; only reports opened
                    // from the list receive it.
                    if (string.IsNullOrWhiteSpace(ReportUrl))
                    {
                        modalContent.OpenComponent<ReportModalLoader>(15);
                        modalContent.AddComponentParameter(16, "ReportURL", ActiveUrl);
                        modalContent.AddComponentParameter(17, "ExitEvent", EventCallback.Factory.Create(this, OnModalExit));
                        modalContent.AddComponentParameter(18, "DeleteEvent", EventCallback.Factory.Create(this, OnDeleteActiveAsync));
                        modalContent.CloseComponent();
                    }
                    else
                    {
                        modalContent.OpenComponent<ReportModalLoader>(19);
                        modalContent.AddComponentParameter(20, "ReportURL", ActiveUrl);
                        modalContent.AddComponentParameter(21, "ExitEvent", EventCallback.Factory.Create(this, OnModalExit));
                        modalContent.CloseComponent();
                    }
                }));
                builder.AddComponentReferenceCapture(22, component => ReportModal = (Modal)component);
                builder.CloseComponent();
            }
        }

        private async Task OnDeleteActiveAsync()
        {
            // The modal is closed first, so it stays closed even when the user cancels below,
            // which returns without deleting anything.
            IsModalActive = false;
            if (ActiveRecordingIndex != null)
            {
                try
                {
                    // Extra cut handling
                    if (ActiveRecordingIndex.IsReference == true)
                    {
                        // Collects every recording whose ReferenceDataModelId equals the active
                        // recording's CutId; ToList takes one snapshot, so the count shown in the
                        // prompt and the loop below cover the same entries.
                        var referenceList = RecordDatabase
                            .GetQuery()
                            .Where(r => r.ReferenceDataModelId == ActiveRecordingIndex.CutId).ToList();
                        var referenceCount = referenceList.Count;
                        if (referenceCount > 0)
                        {
                            var answer = await NotificationService.NotifyRequestBoolAsync(
                                this,
                                null,
                                "Delete Reference",
                                $"You are about to delete a reference cut. It is currently used by {referenceCount} other recording(s).",
                                NotificationPriority.CustomerConfirmation,
                                "Delete", "Cancel");

                            // On confirm, each dependent loses its reference both in its index
                            // object and in its cut file's stored metadata. A dependent with no
                            // Path, or whose metadata reads back as null, only gets the index
                            // change.
                            if (answer)
                            {
                                //set everybody who is using it to have no reference
                                foreach (var recordingIndex in referenceList)
                                {
                                    recordingIndex.ReferenceDataModelId = null;
                                    if (recordingIndex.Path != null)
                                    {
                                        var model = await CutFileOperations.ReadMetadataFromFileAsync(recordingIndex.Path);
                                        if (model != null)
                                        {
                                            model.ReferenceDataModelId = null;
                                            await CutFileOperations.SaveAsync(model);
                                        }
                                    }
                                }
                            }
                            else
                                return;
                        }
                    }

                    //delete file
                    File.Delete(ActiveUrl);
                    // The file is deleted before the index entry, so if File.Delete throws, the
                    // entry stays in the database and the error is only logged.
                    RecordDatabase.DeleteRecordingIndex(ActiveRecordingIndex);
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.Error, "Could not delete file: {0}", e.Message);
                }

                // Reached after both success and a logged failure, so the list re-renders either
                // way.
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// A null selection is ignored and keeps the previous recording active. Selecting the same
        /// entry again re-runs the setters and reopens the modal.
        /// </summary>
        private void SetActiveUrl(RecordingIndex? recordingIndex)
        {
            if (recordingIndex != null)
                ActiveRecordingIndex = recordingIndex;
        }

        private RecordingIndex? ActiveRecordingIndex
        {
            get => _ActiveRecordingIndex;
            set
            {
                _ActiveRecordingIndex = value;
                // Setting a recording cascades: ActiveUrl becomes its Path, or empty when there is
                // none, which also keeps the modal closed.
                ActiveUrl = value?.Path ?? string.Empty;
            }
        }

        RecordingIndex? _ActiveRecordingIndex;
        private string ActiveUrl
        {
            get => _activeUrl;
            set
            {
                _activeUrl = value;
                // For example, a path whose file no longer exists yields false, so selecting a
                // stale entry opens nothing.
                IsModalActive = !string.IsNullOrEmpty(value) && File.Exists(value);
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        string _activeUrl = string.Empty;
        bool VerifyMultiDelete;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (!string.IsNullOrEmpty(ReportUrl))
            {
                // Plus signs are escaped first so UrlDecode keeps them literal instead of turning
                // them into spaces: "a+b" becomes "a%2Bb" and decodes back to "a+b".
                var decodedUrl = System.Net.WebUtility.UrlDecode(ReportUrl.Replace("+", "%2B"));
                // The extension is appended only when it is missing: "run1" becomes "run1.cut",
                // while "run1.cut" stays unchanged.
                ActiveUrl = decodedUrl.EndsWith(".cut") ? decodedUrl : decodedUrl + ".cut";
            }
        }

        private void OnModalExit()
        {
            IsModalActive = false;
            // The backing field is written directly, bypassing the setter, so neither the
            // File.Exists check nor a re-render is triggered from here.
            _activeUrl = string.Empty;
            // Navigating to the bare route leaves ReportUrl without a value, so OnParametersSet
            // does not reopen the same report.
            NavigationManager.NavigateTo("/reportpage");
        }

        [Inject]
        NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        IStoragePathProvider StoragePathProvider { get; set; } = null!;

        [Inject]
        IExportFileProvider FileExporter { get; set; } = null!;

        [Inject]
        IImportFileProvider FileImporter { get; set; } = null!;

        /// <summary>
        /// Supplies the index queries and deletions used in OnDeleteActiveAsync.
        /// </summary>
        [Inject]
        IRecordDatabase RecordDatabase { get; set; } = null!;
    }
}
