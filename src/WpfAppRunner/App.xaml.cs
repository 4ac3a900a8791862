/*
 * Runs the WPF application as a single instance. Startup sets up logging and crash handlers, then
 * claims a named mutex; if another process already holds it, the new process sends its first
 * command-line argument to that process over a named pipe and exits. Otherwise it shows a splash
 * screen and starts a background loop that reads those pipe messages and requests navigation to a
 * report page. It then opens the main window, or first shows a dependency-install window whose
 * completion event opens it. The main window supplies the service provider that both startup and
 * the pipe loop use for navigation.
 */
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging.Debug;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Eldatix.Mitedor.Common.Communication.Bluetooth.Le;
using Eldatix.Mitedor.Common.Communication.Bluetooth.Classic;
using Eldatix.Mitedor.Common.Communication.Serial;
using Eldatix.Mitedor.Common.Extensions;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using ProtoBuf;
using Microsoft.Extensions.Configuration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Web.WebView2.Core;

namespace WpfAppRunner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        InstallDependenciesWindow? installDependenciesWindow;
        Mutex? mutex;
        NamedPipeServerStream? namedPipeHost;
        Task? receiveTask;
        /// <summary>
        /// Written on the UI thread and read by the background pipe loop; it stays null until the
        /// main window exists, so earlier pipe messages cause no navigation.
        /// </summary>
        IServiceProvider? serviceProvider;
        MainWindow? mainWindow;
        /// <summary>
        /// Holds the launch arguments while the install window is open, since the main window is
        /// then opened later from the completion handler.
        /// </summary>
        string[]? startupArgs;

        void Application_Startup(object sender, StartupEventArgs e)
        {
            // Added before anything else so that all startup logging below is captured in memory.
            Log.AddLogWriter(new MemoryRawLogWriter(LogLevel.Debug));
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Starting WPF with arguments: {0}", e.Args.ItemsToString(" "));
            }
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Unobserved task exception: {0}", ex.Exception.Message);
                    Log.Write(LogLevel.Error, "Stack trace: {0}", ex.Exception.StackTrace);
                }
            };

            // Creating the mutex with initial ownership reports whether this process created the
            // name; a later launch sees it already exists and takes the hand-off branch.
            mutex = new Mutex(true, "BrameNiaConnected", out var isFirstInstance);
            GC.KeepAlive(mutex);

            // check if application instance is already running
            if (!isFirstInstance)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "App already running");
                }
                using (var namedPipeClient = new NamedPipeClientStream(".", "BrameNiaConnectedInstance", PipeDirection.Out, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
                {
                    // Connect has no timeout, so this waits until the running instance's listener
                    // accepts the connection.
                    namedPipeClient.Connect();
                    // application is already running - open cut file from this instance
                    if (e.Args.Length > 0)
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Sending arguments to already running app");
                        }
                        // The base-128 length prefix frames exactly one message, which matches the
                        // DeserializeWithLengthPrefix call in the listener. With no arguments
                        // nothing is written, and the listener skips the null or empty result.
                        Serializer.SerializeWithLengthPrefix(namedPipeClient, new InterProcessMessage { OpenDataModelFilePath = e.Args[0] }, PrefixStyle.Base128);
                        namedPipeClient.Flush();
                    }
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Exiting new instance");
                    }
                    // close app instance
                    Environment.Exit(0);
                }
            }

            // App not already running - go ahead and start new app process
            // show splash screen
            SplashScreen? splashScreen = null;
            try
            {
                // If the resource assembly or image cannot be loaded, the failure is only logged
                // and startup continues without a splash. Show(false) leaves closing to the
                // explicit call at the end of this method.
                splashScreen = new SplashScreen(System.Reflection.Assembly.LoadFrom("WpfResources"), "/Assets/SplashScreen.png");
                splashScreen.Show(false);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Failed to show splash screen: {0}", ex.Message);
                }
            }

            // create pipe host and start listentning for changes
            receiveTask = Task.Run(ListenForOtherInstancesAsync);
            // The listener starts before any window opens, so a launch made during dependency
            // installation can still connect, although its message does nothing until the service
            // provider is set.
            GC.KeepAlive(receiveTask);

            //Install dependencies if necessary
            if (!InstallDependenciesWindow.CheckDependenciesInstalled())
            {
                //Show window for installing dependencies
                startupArgs = e.Args;
                installDependenciesWindow = new InstallDependenciesWindow();
                installDependenciesWindow.InstallDependenciesCompleted += InstallDependenciesWindow_InstallDependenciesCompleted;
                installDependenciesWindow.Show();
            }
            else
            {
                // Open the main window
                OpenMainWindow(e.Args);
            }
            // close splash screen
            splashScreen?.Close(TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// When Error logging is not already enabled, this first adds a writer to a new file under
        /// LocalApplicationData\SensorizedTools. The file name carries a local timestamp in
        /// yyyyMMdd_HHmmss form, and FileShare.Read lets other programs read the log while it is
        /// open.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Log.CheckLogLevel(LogLevel.Error) == false)
            {
                // create a log file for the exception and enable logging before logging
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SensorizedTools"));
                var logStream = File.Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SensorizedTools", $"BlazorAppWPF_Crash_{DateTime.Now:yyyyMMdd_HHmmss}.log"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                Log.AddLogWriter(new StreamLogWriter(LogLevel.Error, logStream));
            }
            Log.Write(LogLevel.Error, "App crash - unhandled exception");
            Log.Write(LogLevel.Error, "IsTerminating: {0}", e.IsTerminating);
            Log.Write(LogLevel.Error, "Exception type: {0}", e.ExceptionObject.GetType());
            if (e.ExceptionObject is Exception ex)
            {
                Log.Write(LogLevel.Error, "EXCEPTION: {0}", ex.Message);
                Log.Write(LogLevel.Error, "STACKTRACE: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Uses one inbound server instance, so it serves one client at a time: wait, read one
        /// message, disconnect, repeat. The loop has no exit, and an exception ends the task.
        /// </summary>
        async Task ListenForOtherInstancesAsync()
        {
            namedPipeHost = new NamedPipeServerStream("BrameNiaConnectedInstance", PipeDirection.In);
            while (true)
            {
                await namedPipeHost.WaitForConnectionAsync();
                var message = Serializer.DeserializeWithLengthPrefix<InterProcessMessage>(namedPipeHost, PrefixStyle.Base128);
                if (!string.IsNullOrEmpty(message?.OpenDataModelFilePath))
                {
                    // Worked example: "C:\Data\Part 1.cut" loses ".cut" to become "C:\Data\Part
                    // 1", then "C:\Data\Part%201" after the space replacement. UrlEncode then
                    // yields "C%3A%5CData%5CPart%25201".
                    string dataModelPath = message.OpenDataModelFilePath.EndsWith(".cut") ? message.OpenDataModelFilePath[..^4] : message.OpenDataModelFilePath;
                    string encoded = WebUtility.UrlEncode(dataModelPath.Replace(" ", "%20"));
                    // GetRequiredService throws if NavigationFromCode is not registered, which
                    // would end the loop.
                    serviceProvider?.GetRequiredService<NavigationFromCode>()?
                        .RequestNavigation($"reportpage/{encoded}");
                }
                // Disconnecting frees the single server instance so the next
                // WaitForConnectionAsync can accept a new client.
                namedPipeHost.Disconnect();
            }
        }

        /// <summary>
        /// Unsubscribing first means a repeated event does not open the window again. If the
        /// WebView2 runtime is still unavailable, nothing happens and the install window stays
        /// open.
        /// </summary>
        void InstallDependenciesWindow_InstallDependenciesCompleted(object? sender, EventArgs e)
        {
            if (installDependenciesWindow is not null)
            {
                installDependenciesWindow.InstallDependenciesCompleted -= InstallDependenciesWindow_InstallDependenciesCompleted;
            }

            // Open the main window
            if (WebView2Helper.IsWebView2RuntimeAvailable)
            {
                // The main window is shown before the install window closes, so at least one
                // window stays open throughout.
                OpenMainWindow(startupArgs ?? []);
                installDependenciesWindow?.Close();
                installDependenciesWindow = null;
            }
        }

        /// <summary>
        /// Shows the main window, then takes its service provider for both this call and the pipe
        /// loop. The first argument is turned into a report page route in the same way as in the
        /// listener.
        /// </summary>
        void OpenMainWindow(string[] args)
        {
            OpenMainWindow();
            serviceProvider = mainWindow?.GetServiceProvider();

            // open session with provided file
            if (args.Length > 0)
            {
                string dataModelFilePath = args[0].EndsWith(".cut") ? args[0][..^4] : args[0];
                string encoded = WebUtility.UrlEncode(dataModelFilePath.Replace(" ", "%20"));
                serviceProvider?.GetRequiredService<NavigationFromCode>()?
                    .RequestNavigation($"reportpage/{encoded}");
            }
        }

        /// <summary>
        /// Using ??= means repeated calls reuse the existing window and only show it again.
        /// </summary>
        void OpenMainWindow()
        {
            (mainWindow ??= new MainWindow()).Show();
        }
    }
}
