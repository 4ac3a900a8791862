/*
 * Hosts a Blazor UI inside a WPF window through a WebView2 control and manages the window around
 * it: the title bar, the fullscreen and maximize buttons, zoom, and saved size and position.
 * Before any XAML loads, InitializeBlazor builds the dependency-injection container and stores it
 * in the window resources, and every other method then reads services through GetServiceProvider.
 * Saved user preferences set the WebView language, window geometry and zoom while the WebView
 * initializes, and are written back on the final pass through MainWindow_Closing. Closing is a
 * chain of asynchronous confirmations and cleanups: each branch cancels the close, does its work,
 * then calls Close again to re-enter the handler until nothing else blocks shutdown.
 */
#nullable enable

using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Size = System.Windows.Size;
using static WpfAppRunner.InteropHelperConsts;

namespace WpfAppRunner
{
    partial class MainWindow
    {
        /// <summary>
        /// UI-thread context captured in the constructor; culture changes raised on other threads
        /// are posted back through it, because CurrentCulture and CurrentUICulture are per-thread.
        /// </summary>
        private readonly SynchronizationContext? _synchronizationContext;
        /// <summary>
        /// Native window handle, created early with EnsureHandle so the DWM attribute and the
        /// export dialog owner can use it before the window is shown.
        /// </summary>
        private readonly IntPtr _hwnd;
        private IConfiguration _config;
        private double _zoomFactor = 1;
        /// <summary>
        /// Lowercased preference language passed to WebView2; it stays null when no language
        /// preference is stored.
        /// </summary>
        private string languageCode;
        /// <summary>
        /// Set once the user confirms quitting while a machine is still available, so the
        /// re-entered Closing handler skips that confirmation and moves on to the next shutdown
        /// step.
        /// </summary>
        private bool isMachineConnectedConfirmedClosing = false;
        /// <summary>
        /// Re-entrancy guard: true while a close confirmation or cleanup is pending, so any further
        /// close request is simply cancelled.
        /// </summary>
        private bool isClosing = false;
        private WindowManager? windowManager;
        /// <summary>
        /// Created in InitializeBlazor and given the real window handle in the constructor, so the
        /// export provider has a WinForms-style owner for its dialogs.
        /// </summary>
        private System.Windows.Forms.NativeWindow? _exportOwnerNativeWindow;

        public MainWindow()
        {
            _synchronizationContext = SynchronizationContext.Current;

            // Must run before InitializeComponent: it puts the service provider into Resources and
            // creates windowManager, both of which the XAML and the following lines expect.
            InitializeBlazor();

            InitializeComponent();
            blazorWebView.ServiceProvider = GetServiceProvider();
            // EnsureHandle creates the HWND now, without showing the window.
            _hwnd = new System.Windows.Interop.WindowInteropHelper(GetWindow(this)).EnsureHandle();
            // The NativeWindow wrapper given to the export provider is only bound to a handle
            // here, once the handle exists.
            _exportOwnerNativeWindow?.AssignHandle(_hwnd);

            var value = true;
            // Asks the desktop window manager to draw the native frame in dark mode; the attribute
            // takes a pointer to the bool and its marshalled size.
            InteropHelper.DwmSetWindowAttribute(_hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, Marshal.SizeOf(typeof(bool)));

            SetWindowTitle();

            blazorWebView.BlazorWebViewInitializing += InitializingBlazorWebView;
            blazorWebView.BlazorWebViewInitialized += WebView_Initialized;

            mainWindow.StateChanged += WindowStateChanged;

            // Keeps both the system and the display from sleeping while the application runs.
            SleepHelper.DisableSystemSleep(true);
            SleepHelper.DisableDisplaySleep(true);

            SetButtonVisibility();

            // windowManager is always set by InitializeBlazor above; the check only satisfies its
            // nullable type.
            if (windowManager != null)
            {
                windowManager.TitleBarVisibilityChanged += WindowManager_TitleBarVisibilityChanged;
            }
        }

        private void WindowManager_TitleBarVisibilityChanged(object? sender, IWindowManager.TitleBarVisibilityChangeEventArgs e)
        {
            // Passing e.Show lets the window manager force the title bar visible, for example
            // while in fullscreen.
            SetTitleBarHeight(e.Show);
        }

        private void WebView_ZoomFactorChanged(object? sender, EventArgs e)
        {
            // Routes through the zoomFactor property so the percentage badge updates and the value
            // saved on close follows the user's zoom.
            zoomFactor = blazorWebView.WebView.ZoomFactor;
        }

        private void WebView_Initialized(object? sender, BlazorWebViewInitializedEventArgs e)
        {
            // InitializingBlazorWebView runs first and has already loaded the saved zoom, so this
            // applies it to the live WebView2 before listening for later changes.
            var webView2 = blazorWebView.WebView;
            webView2.ZoomFactor = zoomFactor;
            webView2.ZoomFactorChanged += WebView_ZoomFactorChanged;
        }

        /// <summary>
        /// Setting this also updates the bound percentage text and badge; for example 1.25 gives
        /// "125%" and shows the badge, while exactly 1 hides it.
        /// </summary>
        private double zoomFactor
        {
            get => _zoomFactor;
            set
            {
                _zoomFactor = value;
                ZoomPercentage = (value * 100).ToString("0") + "%";
                if (value == 1)
                {
                    // Default value, no need to show it
                    mainWindow.ZoomPercentageBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    mainWindow.ZoomPercentageBox.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Registered so the XAML can bind to the zoom percentage text.
        /// </summary>
        private static readonly DependencyProperty ZoomPercentageProp = DependencyProperty.Register(nameof(ZoomPercentage), typeof(string), typeof(MainWindow), new PropertyMetadata(Guid.NewGuid().ToString()));
        private string ZoomPercentage
        {
            get => (string)GetValue(ZoomPercentageProp);
            set => SetValue(ZoomPercentageProp, value);
        }

        /// <summary>
        /// Runs before the WebView2 environment exists, which is the only point where its language
        /// can be chosen and where the window geometry is restored without a visible jump.
        /// </summary>
        private void InitializingBlazorWebView(object? sender, BlazorWebViewInitializingEventArgs e)
        {
            var userPreferences = GetServiceProvider().GetService<ISettingsManager>()?.GetSettings<UserPreferences>();
            if (!string.IsNullOrEmpty(userPreferences?.Language))
            {
                // Lowercased, so a stored "DE-de" reaches WebView2 as "de-de".
                languageCode = userPreferences!.Language!.ToLower();
            }
            // A null browser arguments string keeps the WebView2 defaults; only the language is
            // overridden.
            e.EnvironmentOptions = new CoreWebView2EnvironmentOptions(null, languageCode);

            if (userPreferences is not null)
            {
                // Checks whether the saved top-left corner still falls on a connected monitor,
                // which can fail after a monitor is unplugged or rearranged.
                var allScreens = System.Windows.Forms.Screen.AllScreens;
                bool foundScreen = false;
                foreach (var screen in allScreens)
                {
                    if (screen.Bounds.Contains(new System.Drawing.Point((int)userPreferences.WindowLeft, (int)userPreferences.WindowTop)))
                    {
                        foundScreen = true;
                        break;
                    }
                }
                if (!foundScreen)
                {
                    // Off-screen windows move to the origin and are shrunk to the primary working
                    // area; for example a saved 2400x1300 window on a 1920x1040 primary area
                    // becomes 1920x1040 at (0,0).
                    userPreferences.WindowLeft = 0;
                    userPreferences.WindowTop = 0;

                    var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
                    if (primaryScreen != null)
                    {
                        if (userPreferences.WindowHeight > primaryScreen.WorkingArea.Height)
                        {
                            userPreferences.WindowHeight = primaryScreen.WorkingArea.Height;
                        }
                        if (userPreferences.WindowWidth > primaryScreen.WorkingArea.Width)
                        {
                            userPreferences.WindowWidth = primaryScreen.WorkingArea.Width;
                        }
                    }
                }

                mainWindow.Height = userPreferences.WindowHeight;
                mainWindow.Width = userPreferences.WindowWidth;
                mainWindow.Top = userPreferences.WindowTop;
                mainWindow.Left = userPreferences.WindowLeft;

                zoomFactor = userPreferences.WebviewZoomFactor;

                if (userPreferences.IsWindowMaximized)
                {
                    // The window is minimized first and then set to fullscreen or maximized, in
                    // that order.
                    mainWindow.WindowState = WindowState.Minimized;

                    if (userPreferences.IsWindowFullScreen)
                    {
                        TriggerFullscreen(this, new RoutedEventArgs());
                    }
                    else
                    {
                        mainWindow.WindowState = WindowState.Maximized;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no language preference was stored.
        /// </summary>
        public string GetWebViewLanguage()
        {
            return languageCode;
        }

        private void WindowStateChanged(object? sender, EventArgs e)
        {
            if (mainWindow.WindowState == WindowState.Maximized)
            {
                windowManager?.WindowStateHasChanged(IWindowManager.WindowStateChangedTo.Maximized);
            }
            else if (mainWindow.WindowState == WindowState.Normal)
            {
                // Going back to Normal always restores a bordered, resizable, non-topmost window
                // whatever the previous mode had set.
                mainWindow.Topmost = false;
                mainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                mainWindow.ResizeMode = ResizeMode.CanResize;
                windowManager?.WindowStateHasChanged(IWindowManager.WindowStateChangedTo.Normal);
            }

            // Both the title bar and the buttons depend on WindowState, so they are refreshed
            // after every state change.
            SetTitleBarHeight();
            SetButtonVisibility();
        }

        /// <summary>
        /// show, when true, keeps a 32 pixel title bar even in fullscreen; null or false lets
        /// fullscreen hide it.
        /// </summary>
        private void SetTitleBarHeight(bool? show = null)
        {
            BorderThickness = new Thickness(0);
            // Fullscreen without a forced show hides the title bar and removes the WebView margin;
            // otherwise a 32 pixel bar and a 2 pixel margin are used.
            if ((windowManager?.IsWindowFullscreen ?? false) && !(show ?? false))
            {
                TitleBar.Height = new GridLength(0);
                blazorWebView.Margin = new Thickness(0);
            }
            else
            {
                TitleBar.Height = new GridLength(32);
                TitleBarGrid.Margin = new Thickness(0, 0, 0, 0);
                blazorWebView.Margin = new Thickness(2);
            }
            // Checked after the fullscreen rule, so a window that is both fullscreen and maximized
            // with show null ends up with the 32 pixel bar and an 8 pixel border.
            if (mainWindow.WindowState == WindowState.Maximized && !(show ?? false))
            {
                TitleBar.Height = new GridLength(32);
                BorderThickness = new Thickness(8);
            }
        }

        private void SetWindowTitle()
        {
            var info = GetServiceProvider().GetRequiredService<ISystemInfoService>();
            // The title comes from the system info service, so the container must already exist,
            // as InitializeBlazor ensures.
            Title = info.SoftwareName;
        }

        /// <summary>
        /// Handles the app state's login redirect event by serving one local page: it listens on
        /// localhost port 5000, answers the first request it receives, and then stops the listener.
        /// </summary>
        private async void MitedorLoginRedirect(object? sender, EventArgs e)
        {
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://localhost:5000/");
            http.Start();
            var context = await http.GetContextAsync();
            HttpListenerResponse response = context.Response;
            // The page is read from the working directory on each call and sent as UTF-8, with
            // Content-Length set to the encoded byte count.
            string responseText = File.ReadAllText("wwwroot/signin-oidc-wpf.html");
            byte[] buffer = Encoding.UTF8.GetBytes(responseText);
            response.ContentLength64 = buffer.Length;
            Stream output = response.OutputStream;
            // The listener is stopped only after the write finishes, so each event call handles
            // exactly one request.
            output.WriteAsync(buffer, 0, buffer.Length).ContinueWith((task) =>
            {
                output.Close();
                http.Stop();
            });
        }

        /// <summary>
        /// Builds the whole service container; the order matters because settings are configured
        /// into the collection before BuildServiceProvider and the settings and required services
        /// are loaded from the built provider afterwards.
        /// </summary>
        private void InitializeBlazor()
        {
            // appsettings.json is read relative to the working directory.
            var builder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json");
            _config = builder.Build();
            var services = new ServiceCollection();
            services.AddBlazorWebView();
            services.AddSingleton(typeof(IStoragePathProvider), typeof(WpfStoragePathProvider));

            AppConfigurator.AddBlazorAppServices(services);

            services.AddWpfBlazorWebView();
            services.AddSingleton<NavigationControl>();
            services.AddSingleton<IDeviceWatcherProvider, BluetoothDeviceWatcherProvider>();
            services.AddSingleton<ISystemInfoService, SystemInfoService>();
            services.AddSingleton<ISessionService, SessionService>();
            services.AddSingleton<IExportFileProvider, WpfExportFileProvider>();
            services.AddSingleton<IImportFileProvider, WpfImportFileProvider>();
            services.AddSingleton<PendingRecordingInputService>();
            services.AddSingleton<NavigationFromCode>();
            services.AddSingleton<IAppRestartService, AppRestartService>();

            // Created here rather than by the container so the window can subscribe to its
            // CultureChanged event and set UICulture from preferences once settings are loaded.
            AppCulture culture = new AppCulture(null)
            {
                IsServerContext = false
            };
            culture.CultureChanged += AppCulture_CultureChanged;

            var pccult = IAppCulture.PcCulture;

            // The same instance is registered as IWindowManager and kept in the field, so Blazor
            // components and this window share fullscreen and title bar state.
            windowManager = new WindowManager();
            
            services.AddSingleton<IAppCulture>(culture);
            services.AddSingleton(typeof(ILocalizer), typeof(LanguageResource<Resource>));
            services.AddSingleton<IFindMarkdown, FindMarkdown>();
            services.AddSingleton<IWindowManager>(windowManager);

            AppConfigurator.ConfigureAppSettings(services, _config);
            var serviceProvider = services.BuildServiceProvider();
            AppConfigurator.ConfigureSettings(serviceProvider);
            AppConfigurator.LoadRequiredServices(serviceProvider);
            var userPrefs = serviceProvider.GetService<ISettingsManager>()?.GetSettings<UserPreferences>();
            if (!string.IsNullOrEmpty(userPrefs?.Language))
            {
                // Setting UICulture raises CultureChanged, which updates the UI thread's culture
                // through AppCulture_CultureChanged.
                culture.UICulture = new CultureInfo(userPrefs!.Language!);
            }

            var appState = serviceProvider.GetService<AppState>();
            if (appState is not null)
            {
                appState.MitedorLoginRedirect += MitedorLoginRedirect;
            }
            // The import and export providers get this window and the current dispatcher so their
            // file dialogs open on the UI thread and are owned by the main window.
            if (serviceProvider.GetService<IImportFileProvider>() is WpfImportFileProvider importProvider)
            {
                importProvider.Dispatcher = Dispatcher.CurrentDispatcher;
                importProvider.OwnerWindow = this;
            }
            if (serviceProvider.GetService<IExportFileProvider>() is WpfExportFileProvider exportProvider)
            {
                exportProvider.Dispatcher = Dispatcher.CurrentDispatcher;
                exportProvider.OwnerWindow = this;
                System.Windows.Forms.NativeWindow nativeWindow = new System.Windows.Forms.NativeWindow();
                _exportOwnerNativeWindow = nativeWindow;
                exportProvider.OwnerWindowWrapper = nativeWindow;
            }
            // Stored under "Services", which GetServiceProvider reads.
            Resources.Add("Services", serviceProvider);
        }

        public IServiceProvider GetServiceProvider()
        {
            return (IServiceProvider)Resources["Services"];
        }

        /// <summary>
        /// The new culture is passed as the Post state and applied on the UI thread; a null value
        /// is ignored by the type check.
        /// </summary>
        private void AppCulture_CultureChanged(object? sender, ValueChangedEventArgs<CultureInfo?> e)
        {
            _synchronizationContext?.Post(state =>
            {
                if (state is CultureInfo culture)
                {
                    CultureInfo.CurrentUICulture = culture;
                    CultureInfo.CurrentCulture = culture;
                }
            }, e.NewValue);
        }

        /// <summary>
        /// async void, so the close decision is made synchronously: every branch that needs to wait
        /// sets e.Cancel before its first await, and later calls Close again, which runs this
        /// handler once more.
        /// </summary>
        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Closing {0}", nameof(MainWindow));
            }

            // A confirmation or cleanup is already running, so this extra close request is
            // dropped.
            if (isClosing)
            {
                e.Cancel = true;
                return;
            }

            var services = GetServiceProvider();
            if (Log.CheckLogLevel(LogLevel.Trace)) { Log.Write(LogLevel.Trace, "Closing: Got service provider"); }
            var notifications = services.GetService<INotificationService>();
            if (Log.CheckLogLevel(LogLevel.Trace)) { Log.Write(LogLevel.Trace, "Closing: Got notification service"); }
            var machineService = services.GetService<IMachineService>();
            if (Log.CheckLogLevel(LogLevel.Trace)) { Log.Write(LogLevel.Trace, "Closing: Got machine service"); }
            // A machine in any status other than Unavailable needs the user's confirmation, unless
            // that confirmation was already given in an earlier pass.
            if (machineService != null && machineService.Status != Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.MachineStatus.Unavailable && !isMachineConnectedConfirmedClosing)
            {
                isClosing = true;
                e.Cancel = true;
                if (notifications is null)
                {
                    // Without a notification service no confirmation can be shown, so the window
                    // simply stays open.
                    isClosing = false;
                    return;
                }
                if (Log.CheckLogLevel(LogLevel.Trace)) { Log.Write(LogLevel.Trace, "Closing: Before yield task"); }
                // Yields so the Closing event can return with Cancel set before the confirmation
                // dialog is shown.
                await Task.Yield();
                if (Log.CheckLogLevel(LogLevel.Trace)) { Log.Write(LogLevel.Trace, "Closing: After yield task"); }
                if (await notifications.NotifyRequestBoolAsync(this, default, "Common_Confirm", "QuitApplication_Confirm_Message", NotificationPriority.CustomerConfirmation, "Common_QuitApplication", "Button_Cancel"))
                {
                    isMachineConnectedConfirmedClosing = true;
                    isClosing = false;
                    // Re-enters this handler, which now skips the machine check and goes on to the
                    // tool check, recording and cleanup steps.
                    mainWindow.Close();
                }
                else
                {
                    isClosing = false;
                }
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {

                    Log.Write(LogLevel.Information, "Shutting down application");
                }

                var recorderService = services.GetService<IDataModelRecorderService>();

                var toolCheckModule = services.GetService<ToolCheckModule>();
                // A running tool check must be stopped before exit; confirming stops it and closes
                // again.
                if (toolCheckModule?.State == ToolCheckState.Running)
                {
                    isClosing = true;
                    e.Cancel = true;
                    if (notifications is null)
                    {
                        isClosing = false;
                        return;
                    }
                    await Task.Yield();
                    if (await notifications.NotifyRequestBoolAsync(this, default, "ToolCheck_StopConfirmation_Title", "ToolCheck_StopConfirmation_Message", NotificationPriority.CustomerConfirmation, "ToolCheck_StopAndQuit", "Button_Cancel"))
                    {
                        await toolCheckModule.StopToolCheckAsync(true);
                        isClosing = false;
                        mainWindow.Close();
                    }
                    else
                    {
                        isMachineConnectedConfirmedClosing = false;
                        isClosing = false;
                    }
                }
                else if (recorderService?.IsRecording ?? false)
                {
                    var pendingService = services.GetService<PendingRecordingInputService>();

                    isClosing = true;
                    e.Cancel = true;
                    // If the confirmation cannot be shown, the recording is stopped without asking
                    // and the close continues.
                    if (notifications is null || pendingService is null)
                    {
                        await recorderService!.StopRecordingAsync();
                        isClosing = false;
                        mainWindow.Close();
                        return;
                    }
                    await Task.Yield();
                    if (await notifications.NotifyRequestBoolAsync(this, default, "Recording_StopRecordingConfirmation_Title", "Recording_StopRecordingConfirmation_Message", NotificationPriority.CustomerConfirmation, "Recording_StopRecording", "Button_Cancel"))
                    {
                        var result = await recorderService!.StopRecordingAsync();
                        if (result?.WaitForPendingUserInput is not null)
                        {
                            // Waits for any input the user must still give about the stopped
                            // recording before the window is closed.
                            await result.WaitForPendingUserInput;
                        }
                        isClosing = false;
                        mainWindow.Close();
                    }
                    else
                    {
                        isMachineConnectedConfirmedClosing = false;
                        isClosing = false;
                    }
                }
                else
                {
                    // The window is hidden here, before the tool check, so it disappears at once
                    // while tools disconnect.
                    mainWindow.Visibility = Visibility.Collapsed;
                    // Gathers the tools in Ready state across all backends; any of them means a
                    // disconnect pass first, followed by another Close.
                    var readyTools = GetServiceProvider().GetService<IBrameNiaBackendProvider>()?.BrameNiaBackends?.SelectMany(cb => cb.Tools)?.Where(t => t.State == ToolRepresentationState.Ready)?.ToList();

                    if (readyTools is not null && readyTools.Count > 0)
                    {
                        isClosing = true;
                        e.Cancel = true;
                        foreach (var tool in readyTools)
                        {
                            if (Log.CheckLogLevel(LogLevel.Debug))
                            {
                                Log.Write(LogLevel.Debug, "Disconnecting tool: {0}", tool.Name);
                            }
                            await tool.DisconnectAsync();
                            if (Log.CheckLogLevel(LogLevel.Debug))
                            {
                                Log.Write(LogLevel.Debug, "Tool {0} disconnected", tool.Name);
                            }
                        }
                        var deviceWatcherProvider = services.GetService<IDeviceWatcherProvider>();

                        if (deviceWatcherProvider is not null) 
                        {
                            // Only devices that have tried connecting are disposed; devices that
                            // were only discovered are left alone.
                            var connectableDevices = deviceWatcherProvider.GetDeviceWatchers()
                            .SelectMany(dw => dw.DevicesAvailable.Values.Where(cd => cd.HasTriedConnecting))
                            .ToList();
                            
                            foreach (var device in connectableDevices)
                            {
                                device.Dispose();
                            }
                        }
                        
                        isClosing = false;
                        mainWindow.Close();
                    }
                    else
                    {
                        // Final pass: nothing blocks shutdown, so geometry, window mode and zoom
                        // are saved for the next start.
                        var settingsManager = services.GetService<ISettingsManager>();
                        var userPreferences = settingsManager?.GetSettings<UserPreferences>();
                        
                        if (userPreferences is not null)
                        {
                            var isFullScreen = userPreferences.IsWindowFullScreen;
                            userPreferences.WindowHeight = mainWindow.Height;
                            userPreferences.WindowWidth = mainWindow.Width;
                            userPreferences.WindowTop = mainWindow.Top;
                            userPreferences.WindowLeft = mainWindow.Left;

                            userPreferences.IsWindowMaximized = mainWindow.WindowState == WindowState.Maximized;
                            // Falls back to the stored fullscreen flag when no window manager
                            // exists.
                            userPreferences.IsWindowFullScreen = windowManager?.IsWindowFullscreen ?? isFullScreen;
                            
                            userPreferences.WebviewZoomFactor = zoomFactor;
                            
                            settingsManager!.SaveSettings(userPreferences);
                        }

                        var externalConnectivityService = GetServiceProvider().GetService<IExternalConnectivity>();
                        if (externalConnectivityService != null)
                        {
                            // Shut down possible Mazak API adapter process
                            var mazakExtServices = externalConnectivityService.ExternalServices
                                .OfType<MazakApiAdapterClient>()
                                .ToList();
                            foreach (var mazakService in mazakExtServices)
                            {
                                var response = await mazakService.ShutdownApiAdapter();
                                if (Log.CheckLogLevel(LogLevel.Information))
                                {

                                    Log.Write(LogLevel.Information, "Shut down Mazak API Adapter process: {0}", response);
                                }
                            }

                            await externalConnectivityService.DisconnectAllAsync();
                        }
                        (services as IDisposable)?.Dispose();
                        LicenseActivationRequestDatabaseHandler.Instance?.Dispose();

                        if (Log.CheckLogLevel(LogLevel.Information))
                        {

                            Log.Write(LogLevel.Information, "Application closed");
                        }
                    }
                }
            }
        }

        private void TriggerFullscreen(object? sender, RoutedEventArgs e)
        {
            ((IWindowManager?)windowManager)?.MaximizeWindow(true);
            SetButtonVisibility();
            SetTitleBarHeight();
        }

        private void OnMinimizeButtonClick(object? sender, RoutedEventArgs e)
        {
            // The state change raises WindowStateChanged, which refreshes the title bar and
            // buttons.
            WindowState = WindowState.Minimized;
        }

        private void OnMaximizeRestoreButtonClick(object? sender, RoutedEventArgs e)
        {
            // Toggles between Maximized and Normal; from Minimized it maximizes.
            if (mainWindow.WindowState == WindowState.Maximized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                mainWindow.WindowState = WindowState.Maximized;
            }

            SetButtonVisibility();
        }

        /// <summary>
        /// Each pair of buttons shows only the action that is available: the fullscreen pair
        /// follows the window manager and the maximize/restore pair follows WindowState.
        /// </summary>
        private void SetButtonVisibility()
        {
            if (windowManager?.IsWindowFullscreen ?? false)
            {
                triggerFullscreen.Visibility = Visibility.Collapsed;
                exitFullscreen.Visibility = Visibility.Visible;
            }
            else
            {
                triggerFullscreen.Visibility = Visibility.Visible;
                exitFullscreen.Visibility = Visibility.Collapsed;
            }

            if (mainWindow.WindowState == WindowState.Maximized)
            {
                maximizeButton.Visibility = Visibility.Collapsed;
                restoreButton.Visibility = Visibility.Visible;
            }
            else
            {
                maximizeButton.Visibility = Visibility.Visible;
                restoreButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
        {
            // Goes through MainWindow_Closing, so all quit confirmations still apply.
            mainWindow.Close();
        }

        private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            // F11 toggles fullscreen through the window manager and then updates the buttons and
            // title bar.
            if (e.Key == Key.F11)
            {
                ((IWindowManager?)windowManager)?.ToggleFullscreen();
                SetButtonVisibility();
                SetTitleBarHeight();
            }
        }

        private void ExitFullscreen(object? sender, RoutedEventArgs e)
        {
            ((IWindowManager?)windowManager)?.MaximizeWindow(false);
            SetButtonVisibility();
            SetTitleBarHeight();
        }
    }
}
