/*
 * Shows a localized browse button and a text box of selected file names in front of a hidden
 * InputFile. The label is tied to the hidden input through a Guid id, so clicking it opens the
 * file picker. When files are chosen, OnInputFileChange writes either their names or a count into
 * the text box, schedules a re-render and forwards the event to the OnChange callback.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input
{
    public class LocalizedInputFile : SubscribingComponent
    {
        /// <summary>
        /// A fresh id per instance keeps each label paired with its own hidden input when several
        /// of these are on one page.
        /// </summary>
        private readonly Guid Id = Guid.NewGuid();

        [Parameter]
        public string? AcceptedFileTypes { get; set; }

        [Parameter]
        public bool IsRequired { get; set; } = false;

        [Parameter]
        public bool IsMultiFile { get; set; } = false;

        [Parameter]
        public EventCallback<InputFileChangeEventArgs> OnChange { get; set; }

        private string selectedFilesString = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "input-group");
            __builder.OpenElement(2, "label");
            __builder.AddAttribute(3, "for", Id);
            __builder.AddAttribute(4, "class", "btn btn-primary");
            // Button text is the entry found under Button_Browse in R.
            __builder.AddContent(5, (string)R["Button_Browse"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\n    ");
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "form-control");
            __builder.AddContent(9, selectedFilesString);
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\n    ");
            __builder.OpenComponent<InputFile>(11);
            // Hidden; the label is the only visible way to open the picker.
            __builder.AddComponentParameter(12, "class", "d-none");
            __builder.AddComponentParameter(13, "id", Id);
            __builder.AddComponentParameter(14, "required", IsRequired);
            __builder.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputFileChange));
            __builder.AddComponentParameter(16, "multiple", IsMultiFile);
            __builder.AddComponentParameter(17, "accept", AcceptedFileTypes);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        private void OnInputFileChange(InputFileChangeEventArgs e)
        {
            // More than three files shows the entry R returns for Notification_Files_Selected with
            // the count, instead of a long list of names.
            if (e.FileCount > 3)
            {
                selectedFilesString = R["Notification_Files_Selected", e.FileCount];
            }
            else
            {
                // Here FileCount is at most three, so the limit of 10 is never reached; names are
                // joined with commas, for example "a.txt, b.png".
                selectedFilesString = string.Join(", ", e.GetMultipleFiles(maximumFileCount: 10).Select(bf => bf.Name));
            }

            // Re-renders so the new text box content is shown, then notifies the caller without
            // awaiting it.
            InvokeAsyncWithCulture(this.StateHasChanged);
            _ = OnChange.InvokeAsync(e);
        }
    }
}
