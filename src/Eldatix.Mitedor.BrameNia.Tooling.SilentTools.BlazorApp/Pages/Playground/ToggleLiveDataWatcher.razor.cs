/*
 * Shows a toggle for the LiveDataWatcher preference and saves the flag to user preferences on each
 * click. The value loaded during initialization is kept unchanged so that a restart notice shows
 * while the current value differs from it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    public class ToggleLiveDataWatcher : ComponentBase
    {
        [Inject]
        private ISettingsManager SettingsManager { get; set; } = default!;

        private UserPreferences? Preferences { get; set; }
        private bool isActive { get; set; }
        
        /// <summary>
        /// Set once in OnInitialized and never changed afterwards, so it is the baseline for the
        /// restart notice.
        /// </summary>
        private bool originalIsActiveValue { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<InputToggle>(0);
            __builder.AddComponentParameter(1, "TextStart", "Is LiveDataWatcher active");
            __builder.AddComponentParameter(2, "IsActive", isActive);
            __builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, ToggleIsActive));
            __builder.CloseComponent();
            // Toggling twice brings the value back to the baseline, and the notice then
            // disappears.
            if (isActive != originalIsActiveValue)
            {
                __builder.AddMarkupContent(4, "<p>Please restart application for changes to take affect.</p>");
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // If no preferences are returned, both flags stay false and toggling changes only the
            // local state, with nothing saved.
            Preferences = SettingsManager?.GetSettings<UserPreferences>();
            if (Preferences != null)
            {
                isActive = Preferences.IsLiveDataHandlerActivatedOnRefreshWatcher;
                originalIsActiveValue = Preferences.IsLiveDataHandlerActivatedOnRefreshWatcher;
            }
        }

        private void ToggleIsActive()
        {
            isActive = !isActive;
            if (Preferences != null)
            {
                // The preference object is updated before SaveSettings is called, so the new value
                // is what gets stored.
                Preferences.IsLiveDataHandlerActivatedOnRefreshWatcher = isActive;
                SettingsManager?.SaveSettings(Preferences);
            }
        }
    }
}
