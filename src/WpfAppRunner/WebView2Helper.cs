/*
 * Makes sure the WebView2 runtime is present, judging availability by asking the WebView2 loader
 * for an installed browser version. Installation first tries an online bootstrapper, which is
 * downloaded to a temporary file and deleted after it runs. It falls back to an installer bundled
 * beside the entry assembly when the download fails, the run fails or online use is turned off.
 * Installers run silently as awaited child processes, and availability is checked again
 * afterwards.
 */
using System.Net.Http;
using System.Diagnostics;
using Windows.Storage;
using Microsoft.Web.WebView2.Core;
using Eldatix.Mitedor.Common.Logging;

namespace WpfAppRunner
{
    public static class WebView2Helper
    {
        private static readonly string evergreenBootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        private static readonly string webView2InstallerName = "MicrosoftEdgeWebView2RuntimeInstaller";
        /// <summary>
        /// One client shared by all downloads for the lifetime of the process.
        /// </summary>
        private static readonly HttpClient httpClient = new();

        /// <summary>
        /// Queried afresh on every read, so it reflects an install that happened after startup.
        /// </summary>
        public static bool IsWebView2RuntimeAvailable => !String.IsNullOrEmpty(GetWebView2BrowserVersion());

        public static string BrowserVersion => GetWebView2BrowserVersion() ?? string.Empty;
    

        /// <summary>
        /// This method tries to install the WebView2 runtime and returns whether the runtime is available afterwards.
        /// </summary>
        /// <param name="forceOffline">Forces installation process to use only the bundled installer, skips online download of installer. Useful when network access is restricted.</param>
        public static async Task<bool> TryInstallWebView2RuntimeAsync(bool forceOffline = false)
        {
            if (!forceOffline)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                    Log.Write(LogLevel.Information, $"WebView2Helper: downloading online installer from {evergreenBootstrapperUrl}.");

                var pathEvergreenBootstrapperExe = await DownloadFileAsync(evergreenBootstrapperUrl);
                // An empty path means the download failed, and control then falls through to the
                // bundled installer.
                if(!string.IsNullOrEmpty(pathEvergreenBootstrapperExe))
                {
                    var executedSuccessfully = await TryRunInstallerAsync(pathEvergreenBootstrapperExe, "/silent", "/install");

                    if (Log.CheckLogLevel(LogLevel.Information))
                        Log.Write(LogLevel.Information, "WebView2Helper: deleting {0}.", pathEvergreenBootstrapperExe);
                    // The downloaded bootstrapper is deleted whether or not it ran successfully.
                    var storageFile = await StorageFile.GetFileFromPathAsync(pathEvergreenBootstrapperExe);
                    await storageFile.DeleteAsync(StorageDeleteOption.PermanentDelete);

                    // A successful run returns the availability check directly, so the bundled
                    // installer is not tried even if the runtime is still missing.
                    if (executedSuccessfully)
                        return IsWebView2RuntimeAvailable;
                }
                // else - fallback to offline install if attempted to download installer has failed.
            }

            var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

            // When the entry assembly has no location, the bundled installer is looked for under
            // the current working directory instead.
            var entryAssemblyLocation = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            string executingProcessPath;
            if (!string.IsNullOrEmpty(entryAssemblyLocation))
                executingProcessPath = Path.GetDirectoryName(entryAssemblyLocation) ?? string.Empty;
            else
                executingProcessPath = Environment.CurrentDirectory;

            // The installer is picked by process architecture: X64, for example, gives
            // Dependencies\MicrosoftEdgeWebView2RuntimeInstallerX64.exe.
            var offlineInstaller = Path.Combine(executingProcessPath, "Dependencies",
            $"{webView2InstallerName}{architecture}.exe");

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"WebView2Helper: looking for offline installer for architecture {architecture} in {offlineInstaller}.");

            // A missing bundled installer is not treated as an error; the method just reports the
            // current availability.
            if (File.Exists(offlineInstaller))
                await TryRunInstallerAsync(offlineInstaller, "/silent", "/install");

            return IsWebView2RuntimeAvailable;
        }


        private static string? GetWebView2BrowserVersion()
        {
            try
            {
                // Throws WebView2RuntimeNotFoundException when no runtime is installed, and that
                // case is mapped to null so callers can test for emptiness.
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return null;
            }
        }

        private static async Task<string> DownloadFileAsync(string fileUrl)
        {
            StorageFile storageFile;
            try
            {
                // Path.GetTempFileName creates an empty file on disk; if that fails, the download
                // ends with an empty result.
                storageFile = await StorageFile.GetFileFromPathAsync(Path.GetTempFileName());
            }
            catch (IOException)
            {
                return string.Empty;
            }
            
            try
            {
                // ResponseHeadersRead lets the body be streamed into the file instead of being
                // buffered in memory first.
                using (var response = await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    using (var stream = await storageFile.OpenStreamForWriteAsync())
                    using (var httpStream = await response.Content.ReadAsStreamAsync())
                    {
                        await httpStream.CopyToAsync(stream);
                    }
                    // The file is renamed to the server-supplied name, or else to the last segment
                    // of the request path, with a unique name generated if that one is taken. With
                    // neither name available, it keeps its temporary name.
                    var fileName = response.Content.Headers.ContentDisposition?.FileName ?? Path.GetFileName(response.RequestMessage?.RequestUri?.AbsolutePath);
                    if (!string.IsNullOrEmpty(fileName))
                        await storageFile.RenameAsync(fileName, NameCollisionOption.GenerateUniqueName);
                }
                return storageFile.Path;
            }
            catch (Exception)
            {
                // Any failure removes the partly written file and returns an empty path, which the
                // caller treats as a failed download.
                await storageFile.DeleteAsync();
                return string.Empty;
            }
        }


        /// <summary>
        /// This method runs .exe from <paramref name="filePath"/> as separate executing process and waits for it to exit.
        /// True if the process could be started and has exited, false otherwise.
        /// </summary>
        private static async Task<bool> TryRunInstallerAsync(string filePath, params string[] args)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be empty.", nameof(filePath));
           
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "WebView2Helper: running installer from {0}.", filePath);

            Process process = new Process();
            process.StartInfo.FileName = filePath;

            foreach (var arg in args)
            {
                // ArgumentList passes each argument as its own token, so quoting is handled per
                // argument.
                process.StartInfo.ArgumentList.Add(arg);
            }

            process.StartInfo.UseShellExecute = false;

            try
            {
                process.Start();
                await process.WaitForExitAsync();

                // Only starting and exiting are checked; the installer's exit code is not read, so
                // any completed run counts as success.
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Reached when the process could not be started, for example when the file is
                // missing or not executable.
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Information, "WebView2Helper: an error occured when trying to run {0}.", filePath);

                return false;
            }
        }
    }
}
