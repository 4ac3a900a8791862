/*
 * Extends the WPF Blazor web view so that requests under api/AudioAlarm/ are answered with alarm
 * sound files, placed behind the default content provider. A key taken from the request path is
 * looked up in the user's alarm sound map. A mapped file in the sounds storage folder wins;
 * otherwise an embedded .mp3 named after the key is used. The added provider does not support
 * directory listings or change watching.
 */
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System.IO;
using Microsoft.Extensions.FileProviders.Composite;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WpfAppRunner;

public sealed class CustomBlazorWebView : BlazorWebView
{
    /// <summary>
    /// Must be set before the view creates its file provider, because CreateFileProvider resolves
    /// the storage path provider and settings manager from it.
    /// </summary>
    public required IServiceProvider ServiceProvider { get; set; }

    // Override CreateFileProvider to include a custom file provider
    public override IFileProvider CreateFileProvider(string contentRootDir)
    {
        var baseProvider = base.CreateFileProvider(contentRootDir);

        // Add the custom provider to serve Sounds from disk
        var customProvider = new CustomFileProvider(ServiceProvider.GetRequiredService<IStoragePathProvider>(), ServiceProvider.GetRequiredService<ISettingsManager>());

        // The base provider is consulted first, so bundled static content at the same path takes
        // precedence over the sound provider.
        return new CompositeFileProvider(baseProvider, customProvider);
    }
}

// A simple file provider that serves alarm sounds through the app base URL path "api/AudioAlarm/*"
public class CustomFileProvider : IFileProvider
{
    private IStoragePathProvider _storagePathProvider;
    private ISettingsManager _settingsManager;

    public CustomFileProvider(IStoragePathProvider storagePathProvider, ISettingsManager settingsManager)
    {
        _storagePathProvider = storagePathProvider;
        _settingsManager = settingsManager;
    }

    public IDirectoryContents GetDirectoryContents(string subpath) => CustomNotFoundDirectoryContents.Singleton;

    // Serve a sound file from disk or from embedded resources if it is requested under "api/AudioAlarm/*"
    public IFileInfo GetFileInfo(string subpath)
    {
        var audioAlarmPrefix = "api/AudioAlarm/";
        if (subpath.StartsWith(audioAlarmPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // For example, "api/AudioAlarm/Beep" yields the key "Beep"; the prefix match ignores
            // case, but the key keeps the casing it had in the request.
            var audioAlarmKey = subpath[audioAlarmPrefix.Length..];
            if (_settingsManager.GetSettings<UserPreferences>().AlarmSoundFiles.TryGetValue(audioAlarmKey, out var fileName))
            {
                var filePath = _storagePathProvider.GetPathForFile(fileName, "sounds");
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    return new Microsoft.Extensions.FileProviders.Physical.PhysicalFileInfo(new FileInfo(filePath));
                }
            }
            // Reached when the key is unmapped or its mapped file is missing; the resource name is
            // built as the assembly name, then ".Sounds.", then the key, then ".mp3".
            var assembly = typeof(AppConfigurator).Assembly;
            var resourcePath = $"{assembly.GetName().Name}.Sounds.{audioAlarmKey}.mp3";
            if (assembly.GetManifestResourceInfo(resourcePath) != null)
            {
                return new Microsoft.Extensions.FileProviders.Embedded.EmbeddedResourceFileInfo(typeof(AppConfigurator).Assembly, resourcePath, $"{audioAlarmKey}.mp3", DateTimeOffset.UtcNow);
            }
        }

        // Paths outside the prefix, and keys with neither a disk file nor a resource, are reported
        // as non-existent.
        return new NotFoundFileInfo(subpath);
    }

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    private class CustomNotFoundDirectoryContents : IDirectoryContents
    {
        public bool Exists => false;

        public IEnumerator<IFileInfo> GetEnumerator()
        {
            yield break;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();

        public static CustomNotFoundDirectoryContents Singleton { get; } = new CustomNotFoundDirectoryContents();
    }
}
