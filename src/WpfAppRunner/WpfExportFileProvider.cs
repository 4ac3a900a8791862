/*
 * Lets the user save exported files through dialogs: one file through a save dialog, or many
 * through a folder browser, then copies them on a background task. When Dispatcher is set, each
 * dialog runs on it with OwnerWindow or OwnerWindowWrapper as parent; otherwise it runs on the
 * pool thread with no parent. Progress and outcome go through the notification service, while copy
 * errors are logged rather than thrown. Dispatcher and the owner properties should be assigned
 * before any export call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Microsoft.Win32;
using Eldatix.Mitedor.Common.Logging;

namespace WpfAppRunner;

internal class WpfExportFileProvider : IExportFileProvider
{
	private readonly INotificationService notificationService;
	public System.Windows.Threading.Dispatcher? Dispatcher { get; set; }
	public Window? OwnerWindow { get; set; }
	public IWin32Window? OwnerWindowWrapper { get; set; }

	public WpfExportFileProvider(INotificationService notificationService)
	{
		this.notificationService = notificationService;
	}

#pragma warning disable CA1822 // Mark members as static
	/// <summary>
	/// The filter comes from the extension, e.g. "report.csv" gives ".csv" and the filter
	/// "*.csv|*.csv". A cancelled dialog returns an empty string, which the callers treat as "do
	/// nothing".
	/// </summary>
	private static string GetTargetFilePath(string suggestedName, Window? ownerWindow = null)
#pragma warning restore CA1822 // Mark members as static
	{
		if (string.IsNullOrEmpty(suggestedName))
		{
			throw new ArgumentException("Parameter cannot be null or empty.", nameof(suggestedName));
		}

		var extension = Path.GetExtension(suggestedName);

		var targetFileDialog = new Microsoft.Win32.SaveFileDialog()
		{
			FileName = suggestedName,
			DefaultExt = extension,
			Filter = "*" + extension + "|*" + extension,
		};

		if (targetFileDialog.ShowDialog(ownerWindow) == true)
		{
			return targetFileDialog.FileName;
		}

		return string.Empty;
	}
	private static string GetTargetFolderPath(IWin32Window? ownerWindow = null)
	{
		using (FolderBrowserDialog folderBrowserDialog = new ())
		{
			if (folderBrowserDialog.ShowDialog(ownerWindow) == DialogResult.OK)
			{
				return folderBrowserDialog.SelectedPath;
			}
			return string.Empty;
		}
	}
	public Task ExportFileAsync(string sourcePath, bool openFolder = false)
	{
		// Arguments are checked before Task.Run, so bad input throws from the call itself rather
		// than from the returned task.
		if (string.IsNullOrEmpty(sourcePath))
		{
			throw new ArgumentException("Parameter cannot be null or empty.", nameof(sourcePath));
		}
		if (!File.Exists(sourcePath))
		{
			throw new FileNotFoundException("The specified file was not found.", sourcePath);
		}

		return Task.Run(() =>
		{
			/* We need to get this back from the main thread, because WPF doesn't play well with thread jumping */

			var fileName = Path.GetFileName(sourcePath);
			var targetPath = string.Empty;

			if (this.Dispatcher is not null)
			{
				// Invoke blocks this pool thread until the dialog closes, so targetPath is already
				// set when the check below runs.
				Dispatcher.Invoke(() => targetPath = GetTargetFilePath(fileName, this.OwnerWindow));
			}
			else
			{
				targetPath = GetTargetFilePath(fileName);
			}

			if (!string.IsNullOrEmpty(targetPath))
			{
				try
				{
					File.Copy(sourcePath, targetPath, overwrite: true);

					if (openFolder && File.Exists(targetPath) && OperatingSystem.IsWindows())
					{
						// The /select switch opens the folder in Explorer with the copied file
						// highlighted.
						string argument = $"/select, \"{targetPath}\"";
						_ = Process.Start("explorer.exe", argument);
					}
				}
				catch (Exception ex)
				{
					if (Log.CheckLogLevel(LogLevel.Error))
					{
						Log.Write(LogLevel.Error, "Export file failed: {0}", ex.Message);
					}
				}
			}
		});
	}
	public Task ExportFilesAsync(IEnumerable<string> sourcePaths)
	{
		if (sourcePaths is null)
		{
			throw new ArgumentNullException(nameof(sourcePaths));
		}
		// Rejects an empty sequence and any null, empty or missing path. sourcePaths is enumerated
		// several times (here, for Count and in the loop), so it should be a stable collection.
		if (!sourcePaths.Any() || !sourcePaths.All(s => !string.IsNullOrEmpty(s) && File.Exists(s)))
		{
			throw new ArgumentException("Parameter must contain valid paths to existing files.", nameof(sourcePaths));
		}

		return Task.Run(async () =>
		{
			var targetPath = string.Empty;

			if (this.Dispatcher is not null)
			{
				this.Dispatcher.Invoke(() => targetPath = GetTargetFolderPath(this.OwnerWindowWrapper));
			}
			else
			{
				targetPath = GetTargetFolderPath();
			}

			if (!string.IsNullOrEmpty(targetPath))
			{
				// total is a double so that ++copied / total is a fraction, e.g. three files
				// report about 0.33, 0.67 and then 1.0.
				double total = sourcePaths.Count();
				var copied = 0;
				var progressNotification = notificationService.NotifyProgressSingle(this, "Button_Export", "Common_Exporting", NotificationPriority.Info);
				foreach(var sourcePath in sourcePaths)
				{
					try
					{
						var fileName = Path.GetFileName(sourcePath);
						var targetFile = Path.Combine(targetPath, fileName);
						// There is no overwrite here, so a name that already exists in the folder,
						// or two sources with the same file name, makes the copy throw. The file
						// is then only logged and copied is not incremented.
						File.Copy(sourcePath, targetFile);
						progressNotification.ProgressHandler?.Report(++copied / total);
					}
					catch (Exception ex)
					{
						Log.Write(LogLevel.Error, "Export files failed: {0}", ex.Message);
					}
				}
				progressNotification.Notification.Close();

				// The success message appears only when every file was copied. A partial export
				// just closes the progress notification.
				if (copied == (int)total)
				{
					if (OperatingSystem.IsWindows())
					{
						// Asks whether to open the folder. True launches Explorer on targetPath.
						if (await notificationService.NotifyRequestBoolAsync(this, null, "EventStatus_Success", "Export_Files_Successfull_Open_Folder", NotificationPriority.Info, "Button_Open_Folder", "Button_Close", messageArguments: [copied, targetPath]))
						{
							_ = Process.Start("explorer.exe", $"\"{targetPath}\"");
						}
					}
					else
					{
						notificationService.Notify(this, "EventStatus_Success", "Export_Files_Successfull", null, NotificationPriority.Info, copied);
					}
				}
			}
		});
	}
}
