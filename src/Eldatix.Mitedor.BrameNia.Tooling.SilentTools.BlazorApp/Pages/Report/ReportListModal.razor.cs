/*
 * Shows a ReportList inside an extra-large, light-dismissable ModalGeneric with its cancel button,
 * verify button and body hidden. The parent's mode flags are passed down to the list, and any
 * selection made in the list is relayed to the parent's OnSelect. The render tree captures the
 * modal instance, so Activate and Deactivate only work after the first render.
 */
using System.IO;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public class ReportListModal : SubscribingComponent
    {
        /// <summary>
        /// Set by the reference capture in BuildRenderTree; stays null until the component has
        /// rendered once.
        /// </summary>
        private ModalGeneric ReportModal;

        [Parameter]
        public bool IsToolCheckModeActive { get; set; }

        [Parameter]
        public EventCallback<RecordingIndex> OnSelect { get; set; }

        [Parameter]
        public bool IsOnlyReference { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalGeneric>(0);
            builder.AddComponentParameter(1, "IsLightDismissEnabled", true);
            builder.AddComponentParameter(2, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(3, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(4, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(5, "ModalSize", ModalSize.ExtraLarge);
            builder.AddComponentParameter(6, "CssClass", "modal-height-fixed");
            // The flags are read again on every render, so changes from the parent reach the list.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<ReportList>(8);
                childBuilder.AddComponentParameter(9, "CssClass", "mt-3");
                childBuilder.AddComponentParameter(10, "OnSelect", EventCallback.Factory.Create<RecordingIndex>(this, OnSelectHandler));
                childBuilder.AddComponentParameter(11, "IsToolCheckModeActive", IsToolCheckModeActive);
                childBuilder.AddComponentParameter(12, "IsOnlyReference", IsOnlyReference);
                childBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(13, value => ReportModal = (ModalGeneric)value);
            builder.CloseComponent();
        }

        private void OnSelectHandler(RecordingIndex recordingIndex)
        {
            // The returned task is not awaited, so this handler returns before the parent's
            // callback completes.
            OnSelect.InvokeAsync(recordingIndex);
        }

        public void Activate()
        {
            // The null-conditional makes this do nothing if it is called before the first render.
            ReportModal?.Activate();
        }

        public void Deactivate()
        {
            ReportModal?.Close();
        }
    }
}
