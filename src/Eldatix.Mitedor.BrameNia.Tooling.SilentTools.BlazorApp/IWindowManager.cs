/*
 * Contract for controlling the host window from the Blazor UI: opening another window, quitting,
 * maximizing or going fullscreen, and showing or hiding the title bar. It also raises events when
 * title-bar visibility or window state change, and nests the enum and event-argument types those
 * events carry.
 */
using Microsoft.JSInterop;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public interface IWindowManager
    {
        void OpenAnotherWindowAsync(string href, string title, IJSRuntime? iJSRuntime = null);

        void QuitApplication(IJSRuntime? iJSRuntime = null);

        void MaximizeWindow(bool fullscreen);

        /// <summary>
        /// Default implementation that asks MaximizeWindow for the opposite of IsWindowFullscreen.
        /// It can be called only through an IWindowManager reference unless a class provides its
        /// own version.
        /// </summary>
        void ToggleFullscreen()
        {
            MaximizeWindow(!IsWindowFullscreen);
        }

        event EventHandler<TitleBarVisibilityChangeEventArgs> TitleBarVisibilityChanged;

        event EventHandler<WindowStateChangeEventArgs> WindowStateChanged;

        void ToggleTitleBar(bool show);

        void WindowStateHasChanged(WindowStateChangedTo windowStateChangedTo);

        bool IsWindowBarActive { get; }

        bool IsWindowFullscreen { get; }

        public enum WindowStateChangedTo
        {
            Normal,
            Maximized,
            Restore
        }

        public class WindowStateChangeEventArgs : EventArgs
        {
            public WindowStateChangedTo WindowStateChangedTo { get; set; }
            public WindowStateChangeEventArgs(WindowStateChangedTo windowStateChangedTo)
            {
                WindowStateChangedTo = windowStateChangedTo;
            }
        }

        public class TitleBarVisibilityChangeEventArgs : EventArgs
        {
            public bool Show { get; set; }
            public TitleBarVisibilityChangeEventArgs(bool show)
            {
                this.Show = show;
            }
        }
    }
}
