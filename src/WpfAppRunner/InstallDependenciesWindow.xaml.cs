/*
 * Shows a startup window that installs the WebView2 runtime when it is missing, then signals the
 * app to continue. The constructor captures the UI synchronization context and starts the install
 * on a thread pool task, and every UI update from that task is posted back through the captured
 * context. A progress storyboard restarts each time it completes while the install flag is set. On
 * success the completion event fires automatically. On failure the message is shown and the event
 * waits for the Continue button, which stays hidden when the failure is a show-stopper.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace WpfAppRunner
{
    public partial class InstallDependenciesWindow : Window
    {
        private readonly SynchronizationContext? _synchronizationContext;
        private bool _isInstalling;
        public event EventHandler? InstallDependenciesCompleted;

        public InstallDependenciesWindow()
        {
            InitializeComponent();

            // Set window border to dark to match main window
            var windowHandle = new WindowInteropHelper(GetWindow(this)).EnsureHandle();
            var value = true;
            // Asks the window manager for a dark title bar, passing the marshalled size of a bool
            // as the attribute size.
            InteropHelper.DwmSetWindowAttribute(windowHandle, InteropHelperConsts.DWMWA_USE_IMMERSIVE_DARK_MODE,
                ref value, Marshal.SizeOf(true));

            // Set window title from package name
            SetWindowTitle();

            // Captured before the background task starts, because inside Task.Run there is no UI
            // context; if it is null, the posted UI updates are skipped.
            _synchronizationContext = SynchronizationContext.Current;
            _ = Task.Run(InstallDependenciesAsync);
        }

        private void SetWindowTitle()
        {
            try
            {
                // Package.Current throws InvalidOperationException outside a packaged app, which
                // leaves the existing title unchanged.
                Title = Windows.ApplicationModel.Package.Current.DisplayName;
            }
            catch (InvalidOperationException)
            {
                // Not running as a packaged app
            }
        }

        public static bool CheckDependenciesInstalled()
        {
            return WebView2Helper.IsWebView2RuntimeAvailable;
        }

        private async Task InstallDependenciesAsync()
        {
            _isInstalling = true;
            _synchronizationContext?.Post(_ =>
            {
                ((Storyboard)Resources["ProgressAnimation"]).Begin();
                StatusText.Text = "Installing dependencies...";
            }, null);

            var success = true;
            var showStopper = false;
            var sb = new StringBuilder();
            // WebView2 Runtime
            if (success && !WebView2Helper.IsWebView2RuntimeAvailable)
            {
                success = await WebView2Helper.TryInstallWebView2RuntimeAsync(false);
                if (!success)
                {
                    sb.AppendLine("WebView2 Runtime could not be installed, app can not run.");
                    showStopper = true;
                }
            }
            _isInstalling = false;
            // The callback reads success and sb after the install has finished, so the UI shows
            // the final outcome.
            _synchronizationContext?.Post(_ =>
            {
                if (success)
                {
                    StatusText.Text = "Starting main application...";
                    // Raise event to notify App that installation is complete
                    InstallDependenciesCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    StatusText.Text = sb.ToString();
                    if (!showStopper)
                    {
                        Continue.Visibility = Visibility.Visible;
                    }
                }
            }, null);
        }

        private void ProgressAnimation_Completed(object sender, EventArgs e)
        {
            // The loop stops once the install flag is cleared.
            if (_isInstalling)
            {
                ((Storyboard)Resources["ProgressAnimation"]).Begin();
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            _synchronizationContext?.Post(_ => StatusText.Text = "Starting main application...", null);
            // Raise event to notify App that user has acknowledged and wants to continue
            InstallDependenciesCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
