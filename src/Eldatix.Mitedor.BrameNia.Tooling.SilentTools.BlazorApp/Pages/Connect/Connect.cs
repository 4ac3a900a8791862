/*
 * Renders the /connect page: a tile holding a read-only tool list, a dismissible FTDI driver
 * notice, and a modal that shows the same list in edit mode. The tile's edit button and the
 * modal's exit event both call ToggleEditMode, so every close of the modal leaves edit mode.
 * Entering edit mode records whether the device watchers were running and then stops them. Leaving
 * edit mode stores each backend's tool information, refreshes the tile's list, and refreshes the
 * device list only if the watchers had been running. Dismissing the FTDI notice is saved in the
 * user preferences, and OnInitialized reads that preference on later loads.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Help;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Connect
{
    [Route("/connect")]
    public class Connect : SubscribingComponent
    {
        /// <summary>
        /// Opens the modal, and is also passed as IsEditMode to the modal's ToolList, so that list
        /// switches layout together with the modal.
        /// </summary>
        private bool IsEditModeActive = false;
        /// <summary>
        /// Snapshot taken on entering edit mode and read on leaving it.
        /// </summary>
        private bool wereDeviceWatchersRunning;
        private bool IsFtdiQuestionRemoved { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it is null until the first render;
        /// calls on it therefore use ?.
        /// </summary>
        private ModalGeneric EditModal;
        protected override void OnInitialized()
        {
            var preferences = settingsManager.GetCombinedReadOnlySettings<UserPreferences>();
            // Missing preferences count as not dismissed, so the driver notice is shown.
            IsFtdiQuestionRemoved = preferences?.IsFtdiQuestionRemoved ?? false;

            base.OnInitialized();
        }

        /// <summary>
        /// Hides the notice at once, then writes the flag through the writable settings so that
        /// OnInitialized keeps it hidden on later visits.
        /// </summary>
        private void RemoveFtdiDriverBox()
        {
            IsFtdiQuestionRemoved = true;
            var preferences = settingsManager.GetSettings<UserPreferences>();
            preferences.IsFtdiQuestionRemoved = true;
            settingsManager.SaveSettings(preferences);
        }

        /// <summary>
        /// The modal's ExitEvent passes a bool, which this parameterless handler ignores; any modal
        /// exit simply flips the mode back.
        /// </summary>
        private void ToggleEditMode()
        {
            IsEditModeActive = !IsEditModeActive;
            if (IsEditModeActive)
            {
                EditModal?.Activate();
                // Read before the watchers are stopped so that leaving edit mode brings back only
                // what had been running.
                wereDeviceWatchersRunning = DeviceWatcherProvider.DeviceWatchersRunning.Output;
                DeviceWatcherProvider.StopDeviceWatchers();
            }
            else
            {
                EditModal?.Close();
                // Upserts the current Information of every tool in every backend, so changes made
                // in the editable list, such as ToolListItem's hidden toggles, are stored.
                foreach (var backend in BackendProvider.BrameNiaBackends)
                {
                    foreach (var tool in backend.Tools)
                        backend.ToolInformationDatabaseService.Upsert(tool.Information);
                }

                // The tile's list is a separate component instance from the modal's, so it has to
                // be told to reload.
                ToolListOriginal?.RefreshList();
                if (wereDeviceWatchersRunning)
                    DeviceWatcherProvider.RefreshDeviceList();
            }
        }
        
        [Inject] IBrameNiaBackendProvider BackendProvider { get; set; }
        [Inject] IDeviceWatcherProvider DeviceWatcherProvider { get; set; }
        [Inject] ISettingsManager settingsManager { get; set;}
        /// <summary>
        /// The tile's non-edit list, set by reference capture during rendering.
        /// </summary>
        private ToolList ToolListOriginal;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "grs-1 gcs-1 gre-end gce-end");
            builder.AddComponentParameter(2, "Title", (string)R["Connection_ConnectTool"]);
            builder.AddComponentParameter(3, "InfoURL", "connect");
            builder.AddComponentParameter(4, "EditEvent", EventCallback.Factory.Create(this, ToggleEditMode));
            // The tile's list is always rendered with IsEditMode false; editing happens only in
            // the modal's list.
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "card-body mb-3 d-grid place-content-center overflow-hidden");
                content.OpenComponent<ToolList>(8);
                content.AddComponentParameter(9, "IsEditMode", false);
                content.AddComponentReferenceCapture(10, value => ToolListOriginal = (ToolList)value);
                content.CloseComponent();
                content.CloseElement();
                // The notice appears only when the drivers are missing and the user has not
                // dismissed it.
                if (!FtdiHelper.IsDriversInstalled && !IsFtdiQuestionRemoved)
                {
                    content.OpenElement(11, "div");
                    content.AddAttribute(12, "class", "card-body mb-3 d-grid place-content-center");
                    content.OpenElement(13, "div");
                    content.AddAttribute(14, "class", "text-dark _toolList-list d-grid align-content-center");
                    content.OpenElement(15, "div");
                    content.AddAttribute(16, "class", "_toolItem text-light p-3 mb-05 position-relative");
                    content.OpenComponent<ButtonClose>(17);
                    content.AddComponentParameter(18, "OnClickEvent", EventCallback.Factory.Create(this, RemoveFtdiDriverBox));
                    content.CloseComponent();
                    content.OpenComponent<GetFtdiDriverMessage>(19);
                    content.CloseComponent();
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<ModalGeneric>(20);
            builder.AddComponentParameter(21, "CssClass", "modal-height-fixed overflow-hidden");
            builder.AddComponentParameter(22, "ExitEvent", EventCallback.Factory.Create<bool>(this, ToggleEditMode));
            builder.AddComponentParameter(23, "IsLightDismissEnabled", true);
            builder.AddComponentParameter(24, "IsCloseButtonHidden", false);
            builder.AddComponentParameter(25, "IsCancelButtonHidden", false);
            builder.AddComponentParameter(26, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(27, "ModalSize", ModalSize.Large);
            builder.AddComponentParameter(28, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(29, "TextButtonCancel", (string)R["Button_Close"]);
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(31, "div");
                content.AddAttribute(32, "class", "mt-4 ms-3 me-2 scrollable");
                content.OpenComponent<ToolList>(33);
                // Follows the edit-mode flag, so this list shows its edit layout while the modal
                // is open.
                content.AddComponentParameter(34, "IsEditMode", IsEditModeActive);
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(35, value => EditModal = (ModalGeneric)value);
            builder.CloseComponent();
        }
    }
}
