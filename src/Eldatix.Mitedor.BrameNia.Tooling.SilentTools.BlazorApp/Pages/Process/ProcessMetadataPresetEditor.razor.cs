/*
 * Edits a single process metadata preset. When parameters change, it loads the preset through the
 * metadata service, or starts a blank one, and wraps it in an EditContext for the form. Each
 * action (save, save-as-new, delete or discard) ends by calling Done with the preset's Id or null.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process
{
    using LiteDB;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Eldatix.Mitedor.BrameNia.Blazor.Components;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
    using Eldatix.Mitedor.Common.Localization;

    public partial class ProcessMetadataPresetEditor
    {
        [Parameter]
        public ObjectId PresetId { get; set; } = default!;

        [Parameter]
        public EventCallback<ObjectId?> Done { get; set; }

        [Inject]
        private ILocalizer R { get; set; } = default!;

        [Inject]
        private ProcessMetadataService MetadataSercice { get; set; } = default!;

        private ProcessMetadataPreset preset = new();
        private EditContext presetEditContext = default!;
        private int dummy;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            if (PresetId != null)
            {
                this.preset = this.MetadataSercice.GetPreset(this.PresetId);
            }
            else
            {
                this.preset = new ProcessMetadataPreset();
            }

            // Covers a null result from GetPreset, since the EditContext below needs a non-null
            // model.
            this.preset ??= new ProcessMetadataPreset();

            // Rebuilt on every parameter change so the validation state belongs to the current
            // preset.
            this.presetEditContext = new EditContext(this.preset);
            this.presetEditContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
        }

        private async Task SaveAsync()
        {
            // Saves without validating; only SaveAsNewAsync checks the form first.
            this.MetadataSercice.SavePreset(this.preset);

            await this.Done.InvokeAsync(this.preset.Id);
        }

        private async Task SaveAsNewAsync()
        {
            if (this.presetEditContext?.Validate() == true)
            {
                // Clearing the Id separates the edits from the loaded preset's Id; Done then
                // reports whatever Id the preset holds after the save.
                this.preset.Id = null;
                await this.SaveAsync();
            }
        }

        private async Task Discard()
        {
            await this.Done.InvokeAsync(null);
        }

        private async Task Delete()
        {
            this.MetadataSercice.DeletePreset(this.preset);

            await this.Done.InvokeAsync(null);
        }
    }
}
