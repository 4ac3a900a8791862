/*
 * Starts the live-data tool watcher after renders when the combined user preferences enable it; it
 * renders nothing itself.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class RefreshWatcher : ComponentBase
    {
        [Inject]
        private ISettingsManager SettingsManager { get; set; } = null!;
        [Inject]
        private Data.LiveDataJSHandler LiveData { get; set; } = null!;

        protected override void OnAfterRender(bool firstRender)
        {
            // Missing preferences count as disabled, and the check runs after every render, not
            // only the first, so InitiateToolWatcher can be called many times.
            if (SettingsManager.GetCombinedReadOnlySettings<Data.UserPreferences>()?.IsLiveDataHandlerActivatedOnRefreshWatcher??false)
            {
                LiveData.InitiateToolWatcher();
            }
            base.OnAfterRender(firstRender);
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
    }
}
