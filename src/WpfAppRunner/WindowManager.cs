/*
 * Bridges window commands from the Blazor-facing IWindowManager interface to the WPF main window.
 * It reads and switches between a borderless fullscreen state and a bordered maximized state,
 * opens secondary windows and closes the app. Title-bar and window-state changes are relayed to
 * subscribers through two events, and the class keeps no state of its own.
 */
using System;
using System.Windows;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.Common.Logging;
using Window = System.Windows.Window;

namespace WpfAppRunner;

internal class WindowManager : IWindowManager
{
	/// <summary>
	/// Any maximized main window counts as active, with or without a border, so this is true after
	/// either branch of MaximizeWindow.
	/// </summary>
	public bool IsWindowBarActive => Application.Current.MainWindow.WindowState == WindowState.Maximized;
	public bool IsWindowFullscreen => Application.Current.MainWindow.WindowState == WindowState.Maximized && Application.Current.MainWindow.WindowStyle == WindowStyle.None;
	void IWindowManager.OpenAnotherWindowAsync(string href,
		string title, Microsoft.JSInterop.IJSRuntime iJSRuntime)
	{
		// A leading slash is added to the route here, so an href of "settings" opens "/settings".
		var window = new OtherWindow($"/{href}", title);
		window.Show();
	}

	void IWindowManager.QuitApplication(Microsoft.JSInterop.IJSRuntime iJSRuntime)
	{
		Application.Current.MainWindow.Close();
	}

	public event EventHandler<IWindowManager.TitleBarVisibilityChangeEventArgs>? TitleBarVisibilityChanged;
	/// <summary>
	/// Only raises the event; showing or hiding the bar is left to the subscribers.
	/// </summary>
	public void ToggleTitleBar(bool show)
		=> TitleBarVisibilityChanged?.Invoke(this, new (show));

	void IWindowManager.MaximizeWindow(bool fullscreen)
	{
		try
		{
			if (fullscreen)
			{
				Application.Current.MainWindow.WindowState = WindowState.Maximized;

				// Style and resize mode are changed while the window is collapsed, and Topmost is
				// set before the window is shown again and cleared after.
				Application.Current.MainWindow.Visibility = Visibility.Collapsed;
				Application.Current.MainWindow.Topmost = true;
				Application.Current.MainWindow.WindowStyle = WindowStyle.None;
				Application.Current.MainWindow.ResizeMode = ResizeMode.NoResize;
				Application.Current.MainWindow.Visibility = Visibility.Visible;
				Application.Current.MainWindow.Topmost = false;

				WindowStateHasChanged(IWindowManager.WindowStateChangedTo.Restore);
			}
			else
			{
				// The window is restored to Normal before the border and resizing come back, then
				// maximized again, so it ends as a bordered maximized window.
				Application.Current.MainWindow.WindowState = WindowState.Normal;
				Application.Current.MainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
				Application.Current.MainWindow.ResizeMode = ResizeMode.CanResize;
				Application.Current.MainWindow.WindowState = WindowState.Maximized;

				WindowStateHasChanged(IWindowManager.WindowStateChangedTo.Restore);
			}
		}
		catch (NullReferenceException)
		{
			// A null Application.Current or MainWindow lands here and is only logged, leaving the
			// window in whatever state it had reached.
			if (Log.CheckLogLevel(LogLevel.Warning))
				Log.Write(LogLevel.Warning, "Error changing Window state");
		}
	}

	public event EventHandler<IWindowManager.WindowStateChangeEventArgs>? WindowStateChanged;
	/// <summary>
	/// Public, so other code can raise WindowStateChanged as well; each call invokes it once.
	/// </summary>
	public void WindowStateHasChanged(IWindowManager.WindowStateChangedTo windowStateChangedTo)
	{
		WindowStateChanged?.Invoke(this, new (windowStateChangedTo));
	}
}
