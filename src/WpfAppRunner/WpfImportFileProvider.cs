/*
 * Lets the user pick files in a WPF open-file dialog and returns them opened for reading. The
 * filter string is built from extension patterns, and the dialog runs inside Task.Run. When
 * Dispatcher is set, the dialog is marshalled to the UI thread and owned by OwnerWindow; otherwise
 * it runs on the worker thread with no owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

// ReSharper disable once CheckNamespace
namespace WpfAppRunner;

internal class WpfImportFileProvider : Eldatix.Mitedor.BrameNia.ClientBackend.IImportFileProvider
{
	public Dispatcher? Dispatcher { get; set; }
	public Window? OwnerWindow { get; set; }

	private static string GetFileExtensionsFilterString(params string[] fileExtensions)
	{
		// Each pattern becomes a "label|pattern" pair, e.g. "*.csv","*.txt" gives
		// "*.csv|*.csv|*.txt|*.txt". A null array gives "*.*|*.*", but an empty array gives an
		// empty filter, which both dialog helpers reject with ArgumentNullException.
		return string.Join("|",
			fileExtensions?
				.Select(fe => $"{fe}|{fe}")
			?? new[] { "*.*|*.*" });
	}

#pragma warning disable CA1822 // Mark members as static
	private static string[] GetFileNames(string filter, Window? ownerWindow = null)
#pragma warning restore CA1822 // Mark members as static
	{
		if (string.IsNullOrEmpty(filter))
		{
			throw new ArgumentNullException(nameof(filter));
		}

		var openFileDialog = new OpenFileDialog
		{
			Filter = filter,
			Multiselect = true
		};

		// ShowDialog returns a nullable bool, and only true means files were chosen; cancelling
		// yields an empty array.
		if (openFileDialog.ShowDialog(ownerWindow) == true)
		{
			return openFileDialog.FileNames;
		}

		return [];
	}

#pragma warning disable CA1822 // Mark members as static
	private static string GetFileName(string filter, Window? ownerWindow = null)
#pragma warning restore CA1822 // Mark members as static
	{
		if (string.IsNullOrEmpty(filter))
		{
			throw new ArgumentNullException(nameof(filter));
		}

		var openFileDialog = new OpenFileDialog
		{
			Filter = filter,
			Multiselect = false
		};

		if (openFileDialog.ShowDialog(ownerWindow) == true)
		{
			return openFileDialog.FileName;
		}

		return string.Empty;
	}

	public Task<Stream?> SelectFileAsStreamAsync(params string[] fileExtensions)
	{
		return Task.Run<Stream?>(() =>
		{
			// We need to get this back from the main thread, because WPF doesn't play well with thread jumping
			var file = string.Empty;

			if (this.Dispatcher is not null)
			{
				// Invoke blocks this worker until the dialog closes, so file is assigned before it
				// is checked below.
				this.Dispatcher.Invoke(() => file = GetFileName(GetFileExtensionsFilterString(fileExtensions), this.OwnerWindow));
			}
			else
			{
				file = GetFileName(GetFileExtensionsFilterString(fileExtensions));
			}

			if (!string.IsNullOrEmpty(file))
			{
				// The stream is returned open; nothing here disposes it.
				return File.OpenRead(file);
			}

			return null;
		});
	}

	public Task<IEnumerable<KeyValuePair<string, Stream>>> ImportFilesAsNamedStreamsAsync(params string[] fileExtensions)
	{
		return Task.Run(() =>
		{
			// We need to get this back from the main thread, because WPF doesn't play well with thread jumping
			var files = Array.Empty<string>();

			if (this.Dispatcher is not null)
			{
				this.Dispatcher.Invoke(() => files = GetFileNames(GetFileExtensionsFilterString(fileExtensions), this.OwnerWindow));
			}
			else
			{
				files = GetFileNames(GetFileExtensionsFilterString(fileExtensions));
			}

			// Select is lazy, so files are opened only when the result is enumerated, and again on
			// each enumeration.
			return files.Select(f => new KeyValuePair<string, Stream>(f, File.OpenRead(f)));
		});
	}
}
