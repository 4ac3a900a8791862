using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// The window of a browser client: other windows open as browser tabs, quitting ends the program (the host stops, as
    /// the program ends when its window closes); full screen is the state the pages ask for (the window's WindowManager
    /// drives the WPF window).
    /// </summary>
    public class BrowserWindowManager(IHostApplicationLifetime lifetime) : IWindowManager
    {
        public bool IsWindowBarActive => false;

        public bool IsWindowFullscreen { get; private set; }

        public event EventHandler<IWindowManager.TitleBarVisibilityChangeEventArgs>? TitleBarVisibilityChanged;

        public event EventHandler<IWindowManager.WindowStateChangeEventArgs>? WindowStateChanged;

        public void OpenAnotherWindowAsync(string href, string title, IJSRuntime? iJSRuntime = null)
        {
            iJSRuntime?.InvokeVoidAsync("open", $"/{href}", "_blank");
        }

        public void QuitApplication(IJSRuntime? iJSRuntime = null)
        {
            lifetime.StopApplication();
        }

        public void MaximizeWindow(bool fullscreen)
        {
            IsWindowFullscreen = fullscreen;
            WindowStateHasChanged(fullscreen ? IWindowManager.WindowStateChangedTo.Maximized : IWindowManager.WindowStateChangedTo.Normal);
        }

        public void ToggleTitleBar(bool show) => TitleBarVisibilityChanged?.Invoke(this, new(show));

        public void WindowStateHasChanged(IWindowManager.WindowStateChangedTo windowStateChangedTo)
            => WindowStateChanged?.Invoke(this, new(windowStateChangedTo));
    }
}
