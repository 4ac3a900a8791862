/*
 * Reports whether the FTDIBUS driver key exists in the Windows registry, and can run a bundled
 * dpinst executable from a Dependencies/ftdi folder beside the entry assembly.
 * TryInstallFtdiDriversAsync picks the executable by process architecture and runs it through
 * TryRunInstallerAsync only if the file exists. It then answers from IsDriversInstalled rather
 * than from the installer's outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public static class FtdiHelper
    {
        /// <summary>
        /// The OS check runs first, so the registry is only opened on Windows; on any other OS the
        /// result is false.
        /// </summary>
        public static bool IsDriversInstalled
            => OperatingSystem.IsWindows() && Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\DriverDatabase\\DeviceIds\\FTDIBUS") != null;

        public static async Task<bool> TryInstallFtdiDriversAsync()
        {
            string platform = RuntimeInformation.ProcessArchitecture.ToString();

            string dir;

            string? entryAssemblyLocation = Assembly.GetEntryAssembly()?.Location;
            // Location is empty in single-file deployments, so the working directory is used as
            // the fallback.
            if (!string.IsNullOrEmpty(entryAssemblyLocation))
            {
                dir = Path.GetDirectoryName(entryAssemblyLocation) ?? string.Empty;
            }
            else
            {
                dir = Environment.CurrentDirectory;
            }

            string filename = "dpinst-";

            // "X86" gives dpinst-x86.exe. "X64" and "Arm64" both contain 64 and give
            // dpinst-amd64.exe. Any other name leaves "dpinst-", which will not match a file.
            if (platform.Contains("86"))
            {
                filename += "x86.exe";
            }
            if (platform.Contains("64"))
            {
                filename += "amd64.exe";
            }

            // For an offline installs (deployment)
            string offlineInstaller = Path.Combine(dir, "Dependencies", "ftdi", filename);

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"Ftdi: looking for offline installer for architecture {platform} in {offlineInstaller}.");

            if (File.Exists(offlineInstaller))
            {
                await TryRunInstallerAsync(offlineInstaller, "/S", "/A", "/SW", "/SE");
            }

            // Returns true when the key already exists, even if no installer was found; whether
            // the installer ran does not change the answer.
            return IsDriversInstalled;
        }

        private static async Task<bool> TryRunInstallerAsync(string filePath, params string[] args)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("File path cannot be empty.", nameof(filePath));
            }

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Ftdi: running installer from {0}.", filePath);

            Process process = new Process();
            process.StartInfo.FileName = filePath;
            foreach (var arg in args)
            {
                process.StartInfo.ArgumentList.Add(arg);
            }
            process.StartInfo.UseShellExecute = true;
            // True means only that the process started and exited; its exit code is not read.
            // Win32Exception covers a file that cannot be launched, including a declined elevation
            // prompt.
            try
            {
                process.Start();
                await process.WaitForExitAsync();
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Ftdi: an error occured when trying to run {0}.", filePath);
            }
            return false;
        }
    }
}
