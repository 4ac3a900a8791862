/*
 * Shows a thin navigation bar while the window manager reports fullscreen, and asks the manager to
 * show the title bar when the mouse moves over it. On initialization the component reads the
 * fullscreen state and subscribes to window state changes. Each change copies the state into its
 * flags and requests a re-render. Dispose removes that subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;

using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class WindowBar : SubscribingComponent
    {
        [Inject] IJSRuntime JSRuntime { get; set; }

        [Inject] public required IWindowManager WindowManager { get; set; }

        [Inject] public required ISettingsManager SettingsManager { get; set; }

        bool VerifyClose = false;

        private bool IsWindowBarActive { get; set; }
        private bool IsWindowFullscreen { get; set; }

        private bool isShown;

        private void Maximize(bool full)
        {
            // The preference is read, changed and saved before the window changes, so the stored
            // fullscreen flag follows each call.
            Data.UserPreferences userPreferences = SettingsManager.GetSettings<Data.UserPreferences>();

            userPreferences.IsWindowFullScreen = full;
            SettingsManager.SaveSettings(userPreferences);
            WindowManager.MaximizeWindow(full);
        }

        private void Quit()
        {
            WindowManager.QuitApplication(JSRuntime);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // This subscription is matched by the removal in Dispose; without it the window
            // manager would keep calling into a disposed component.
            WindowManager.WindowStateChanged += WindowStateChanged_ToggleWindowBar;
            // Both flags start from the manager's current state, so the first render already
            // matches the window.
            IsWindowBarActive = WindowManager.IsWindowFullscreen;
            IsWindowFullscreen = WindowManager.IsWindowFullscreen;
        }

        private void WindowStateChanged_ToggleWindowBar(object sender, IWindowManager.WindowStateChangeEventArgs e)
        {
            IsWindowBarActive = WindowManager.IsWindowFullscreen;
            IsWindowFullscreen = WindowManager.IsWindowFullscreen;
            // Without this re-render request, the updated flags would not show until something
            // else renders the component.
            InvokeAsyncWithCulture(StateHasChanged);
        }

        public override void Dispose()
        {
            WindowManager.WindowStateChanged -= WindowStateChanged_ToggleWindowBar;
            base.Dispose();
        }

        private void MouseMove(MouseEventArgs e)
        {
            // isShown is set only here and only to true, so each mouse move over the bar asks the
            // manager to show the title bar.
            isShown = true;
            WindowManager.ToggleTitleBar(isShown);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing renders unless the bar is active; the fullscreen branch adds the mouse-move
            // handler, while the other emits static markup.
            if (IsWindowBarActive)
            {
                if (IsWindowFullscreen)
                {
                    __builder.OpenElement(0, "nav");
                    __builder.AddAttribute(1, "class", "WindowBar__bar");
                    __builder.AddAttribute(2, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(MouseMove)));
                    __builder.AddAttribute(3, "b-fgoyhzdxzz");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(4, "<nav class=\"WindowBar__bar\" b-fgoyhzdxzz></nav>");
                }
            }
        }
    }
}
