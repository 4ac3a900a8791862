/*
 * Renders its child content only when a caller-supplied predicate accepts the combined development
 * settings, and otherwise shows a fixed "nothing at this address" message. The decision is made
 * once in OnInitialized, so later changes to parameters or settings don't alter what is shown.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class ContentEnabled : ComponentBase
    {
        [Inject]
        public required ISettingsManager settingsManager { get; set; }
        [Inject]
        public required NavigationManager navigationManager { get; set; }
        [Parameter]
        public RenderFragment? ChildContent { get; set; }
        [Parameter]
        public Func<DevelopmentSettings, bool>? IsContentEnabledFunc { get; set; }
        private bool isContentEnabled = false;
        protected override void OnInitialized()
        {
            var settings = settingsManager.GetCombinedReadOnlySettings<DevelopmentSettings>();
            // With no predicate supplied the result is false, so the content stays hidden by
            // default.
            isContentEnabled = IsContentEnabledFunc?.Invoke(settings) ?? false;
            base.OnInitialized();
        }
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (isContentEnabled)
            {
                __builder.AddContent(0, ChildContent);
            }
            else
            {
                __builder.AddMarkupContent(1, "<p>Sorry, there's nothing at this address.</p>");
            }
        }
    }
}
