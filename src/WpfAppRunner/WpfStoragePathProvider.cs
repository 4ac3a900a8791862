/*
 * Chooses the per-user data and temp folders. Inside an installed MSIX package it uses the
 * package's local and temporary folders from ApplicationData; otherwise it falls back to a
 * SensorizedTools folder under local application data with a tmp subfolder. Both paths are
 * resolved once in the constructor, each directory is created if missing, and the package check is
 * cached so it runs at most once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Storage;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using ABI.System.Collections;

// ReSharper disable once CheckNamespace
namespace WpfAppRunner;

internal class WpfStoragePathProvider : StoragePathProviderBase
{
	public const string RootPath = "SensorizedTools";

	/// <summary>
	/// Null until first checked, then caches whether package identity was available.
	/// </summary>
	private bool? isRunningInstalledMsixPackage;

	public WpfStoragePathProvider()
	{
		// BasePath must be set before TempPath, because the unpackaged temp fallback is built from
		// it.
		BasePath = GetInitializedBasePath();
		TempPath = GetInitializedTempPath();
	}

	public override string BasePath { get; }

	public override string TempPath { get; }

	private bool IsRunningInstalledMsixPackage()
	{
		if (isRunningInstalledMsixPackage.HasValue)
		{
			return isRunningInstalledMsixPackage.Value;
		}

		try
		{
			// Reading Package.Current throws when the process has no package identity, and that is
			// taken as running unpackaged.
			_ = Package.Current.DisplayName;
			isRunningInstalledMsixPackage = true;
			return true;
		}
		catch (Exception)
		{
			isRunningInstalledMsixPackage = false;
			return false;
		}
	}

	private string GetInitializedBasePath()
	{
		if (IsRunningInstalledMsixPackage())
		{
			try
			{
				var localFolderPath = ApplicationData.Current.LocalFolder.Path;
				EnsureDirectoryExists(localFolderPath);
				return localFolderPath;
			}
			catch (TypeInitializationException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		// Reached when unpackaged or when the packaged lookup failed with one of the two caught
		// exceptions; other exceptions propagate out of the constructor.
		var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootPath);
		EnsureDirectoryExists(basePath);
		return basePath;
	}

	private string GetInitializedTempPath()
	{
		if (IsRunningInstalledMsixPackage())
		{
			try
			{
				var temporaryFolderPath = ApplicationData.Current.TemporaryFolder.Path;
				EnsureDirectoryExists(temporaryFolderPath);
				return temporaryFolderPath;
			}
			catch (TypeInitializationException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		// For example, a base of ...\SensorizedTools gives ...\SensorizedTools\tmp.
		var tempPath = Path.Combine(BasePath, "tmp");
		EnsureDirectoryExists(tempPath);
		return tempPath;
	}
}

/// <summary>
/// Reports the COM interfaces exposed to WinRT for this type: one entry pairing the IEnumerable
/// interface ID with its ABI vtable.
/// </summary>
internal sealed class CustomFileProvider_CustomNotFoundDirectoryContentsWinRTTypeDetails : WinRT.IWinRTExposedTypeDetails
{
	public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
	{
		return
		[
			new ComWrappers.ComInterfaceEntry
			{
				IID = IEnumerableMethods.IID,
				Vtable = IEnumerableMethods.AbiToProjectionVftablePtr,
			},
		];
	}
}
