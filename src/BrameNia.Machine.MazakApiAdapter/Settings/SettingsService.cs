/*
 * Settings objects are stored as JSON files in a fixed folder under the user's local application
 * data, one file per key, with the key used directly as the file name. Reading a key that has no
 * file gives default(T). Saving creates the folder if needed, copies the previous file to a .bak
 * file, overwrites the file, and then raises SettingsChanged with the key, the declared type and
 * the saved object.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrameNia.Machine.MazakApiAdapter.Settings
{
    /// <summary>
    /// Provides saving and retrieval of JSON settings files in the local user's AppData folder.
    /// </summary>
    public class SettingsService
    {
        private const string SettingsFolderName = "BrameNiaMazakApiAdapter";

        public event EventHandler<SettingsChangedEventArgs> SettingsChanged;
        /// <summary>
        /// With the default empty name, Path.Combine returns the settings folder itself, and
        /// SaveSettings uses that to create the directory.
        /// </summary>
        private string GetPath(string optionalFileName = "")
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsFolderName, optionalFileName);
        }

        /// <summary>
        /// For example, GetSettings&lt;Foo&gt;("machine.json") reads
        /// LocalAppData\BrameNiaMazakApiAdapter\machine.json. A missing file returns null for a
        /// class type and 0 for an int, with no exception.
        /// </summary>
        public T GetSettings<T>(string key)
        {
            string filePath = GetPath(key);
            if (File.Exists(filePath))
            {
                using FileStream fs = File.OpenRead(filePath);
                return JsonSerializer.Deserialize<T>(fs);
            }
            return default;
        }

        public void SaveSettings<T>(string key, T settings)
        {
            string directory = GetPath();
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string filePath = GetPath(key);
            if (File.Exists(filePath))
            {
                // Overwrite is true, so each save replaces the earlier backup and only one
                // previous version is kept.
                File.Copy(filePath, filePath + ".bak", true);
            }
            // File.Create truncates any existing file. The using block closes the stream before
            // the event is raised, so handlers that reread the file see the complete JSON.
            using (FileStream fs = File.Create(filePath))
            {
                JsonSerializer.Serialize(fs, settings);
            }
            // The event reports typeof(T), the generic argument, which may differ from the runtime
            // type of the settings object.
            OnSettingsChanged(new SettingsChangedEventArgs(key, typeof(T), settings));
        }

        protected void OnSettingsChanged(SettingsChangedEventArgs args)
        {
            SettingsChanged?.Invoke(this, args);
        }
    }


    public class SettingsChangedEventArgs : EventArgs
    {
        public SettingsChangedEventArgs(string settingsKey, Type settingsType, object settings)
        {
            SettingsKey = settingsKey ?? throw new ArgumentNullException(nameof(settingsKey));
            SettingsType = settingsType ?? throw new ArgumentNullException(nameof(settingsType));
            // Because null is rejected here, saving a null settings object writes the file and
            // then throws instead of raising the event.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public string SettingsKey { get; set; }
        public Type SettingsType { get; set; }
        public object Settings { get; set; }
    }
}
