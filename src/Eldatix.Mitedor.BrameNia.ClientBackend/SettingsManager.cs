/*
 * Keeps typed settings objects in a password-protected LiteDB file, one collection per settings
 * type, and caches each loaded object so later requests share one instance. Separately it holds
 * session-only instances that are never written. It can also merge both kinds into a copy where
 * set session values override stored ones. Only instances marked persistent can be saved; saving
 * upserts them and then calls their OnUpdated hook.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using ProtoBuf;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public class SettingsManager : ISettingsManager, IDisposable
    {
        private readonly IStoragePathProvider _storagePathProvider;
        private ILiteDatabase? _database;
        /// <summary>
        /// Set only when this class opened the database itself, so Dispose never closes a database
        /// passed to the second constructor.
        /// </summary>
        private IDisposable? _databaseDisposable;

        /// <summary>
        /// Cache of persistent instances per type; GetSettings and RemoveSettings guard it by
        /// locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<Type, object> _settings = [];

        private readonly Dictionary<Type, object> _sessionOnlySettings = [];

        private readonly Lock _lockSettings = new();
        private readonly Lock _lockSessionSettings = new();

        public ConcurrentDictionary<string, object?> CustomSessionOnlySettings { get; } = new();

        public SettingsManager(IStoragePathProvider storagePathProvider, ISystemInfoService systemIdService)
        {
            _storagePathProvider = storagePathProvider ?? throw new ArgumentNullException(nameof(storagePathProvider));

            // Throws ArgumentNullException both when the service is missing and when it returns no
            // id.
            var sysId = systemIdService?.GetSystemId() ?? throw new ArgumentNullException(nameof(systemIdService));

            InitializeDatabase(sysId);

            // The password is derived from this id, so the same id must come back on later runs
            // for the file to open again.
            systemIdService.SaveSystemId(sysId);
        }

        public SettingsManager(ILiteDatabase database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
        }

        private void InitializeDatabase(string passwordInput)
        {
            // SHA-512 of the input plus a fixed suffix gives 64 bytes, which Base64 turns into 88
            // characters; the range takes the 8 characters at indices 10 to 17.
            var assumedPassword =
                Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes($"{passwordInput}cpsdb"))
                    .ToArray())[10..18];

            var conStr = new ConnectionString
            {
                Filename = _storagePathProvider.GetPathForFile("Settings"),
                Upgrade = true,
                Password = assumedPassword,
            };

            try
            {
                _database = new LiteDatabase(conStr, BsonMapperFactory.CreateDateAndTimeMapper());
                _databaseDisposable = _database;

                // After a successful open the file becomes the new backup and overwrites the
                // previous one.
                File.Copy(conStr.Filename, conStr.Filename + ".bak", true);
            }
            catch (Exception ex)
            {
                _database?.Dispose();
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Init of database for settings failed, will retry with .bak file. {0}", ex.Message);
                }

                try
                {
                    // Keeps the failing file as .crash, then copies the last backup over it before
                    // retrying.
                    File.Copy(conStr.Filename, conStr.Filename + ".crash", true);
                    File.Copy(conStr.Filename + ".bak", conStr.Filename, true);

                    _database = new LiteDatabase(conStr, BsonMapperFactory.CreateDateAndTimeMapper());
                    _databaseDisposable = _database;
                }
                catch (Exception ex2)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, "Init of database for settings with .bak file also failed. {0}", ex2.Message);
                    }

                    // Last resort: the file is deleted and an empty database is created, so every
                    // stored setting is lost; an exception from this final attempt is not caught
                    // and leaves the constructor.
                    File.Delete(conStr.Filename);

                    _database = new LiteDatabase(conStr, BsonMapperFactory.CreateDateAndTimeMapper());
                    _databaseDisposable = _database;
                }
            }
        }

        /// <summary>
        /// Returns the cached instance if there is one, otherwise the first stored document,
        /// otherwise a new default; whichever it returns is cached and marked persistent, so all
        /// callers share and change one object until SaveSettings writes it.
        /// </summary>
        public T GetSettings<T>() where T : ISettingsContainer, new()
        {
            lock (_settings)
            {
                if (_settings.TryGetValue(typeof(T), out var settings))
                {
                    if (settings is T t)
                    {
                        return t;
                    }
                }

                // LiteDB names the collection after the type, which is the name RemoveSettings and
                // CheckIfSettingsExist use.
                var loadedSettings = _database.GetCollection<T>().FindAll().ToList().FirstOrDefault();

                if (loadedSettings != null)
                {
                    loadedSettings.IsPersistent = true;
                    _settings.Add(typeof(T), loadedSettings);
                    return loadedSettings;
                }

                var newSettings = new T() { IsPersistent = true };
                _settings.Add(typeof(T), newSettings);
                return newSettings;
            }
        }

        /// <summary>
        /// Caches like GetSettings but never touches the database, and marks instances
        /// non-persistent so SaveSettings rejects them.
        /// </summary>
        public T GetSessionOnlySettings<T>() where T : ISettingsContainer, new()
        {
            using (_lockSessionSettings.EnterScope())
            {
                if (_sessionOnlySettings.TryGetValue(typeof(T), out var settings))
                {
                    if (settings is T t)
                    {
                        return t;
                    }
                }

                var newSettings = new T { IsPersistent = false };
                _sessionOnlySettings.Add(typeof(T), newSettings);
                return newSettings;
            }
        }

        public T GetCombinedReadOnlySettings<T>() where T : ISettingsContainer, new()
        {
            var persistent = GetSettings<T>();

            var hasProtoContract = typeof(T).IsDefined(typeof(ProtoContractAttribute), false);

            if (!hasProtoContract)
            {
                // Without ProtoContract the caller gets the cached persistent instance itself, not
                // a copy.
                return persistent;
            }
            else
            {
                var session = GetSessionOnlySettings<T>();

                // Only public properties marked ProtoMember are merged; the rest keep the new
                // instance's defaults.
                var properties = typeof(T).GetProperties().Where(p => p.IsDefined(typeof(ProtoMemberAttribute), false));

                var combined = new T { IsPersistent = false };

                foreach (var prop in properties)
                {
                    var persistentValue = prop.GetValue(persistent);

                    prop.SetValue(combined, persistentValue);

                    var sessionValue = prop.GetValue(session);

                    // Example: a stored 5 with a session null gives 5, and with a session 7 gives
                    // 7. A non-nullable value-type property is never null when boxed, so its
                    // session value always wins, even when it is still the default.
                    if (sessionValue is not null)
                    {
                        prop.SetValue(combined, sessionValue);
                    }
                }

                return combined;
            }
        }

        public void SaveSettings<T>(T value) where T : ISettingsContainer
        {
            using (_lockSettings.EnterScope())
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                if (value.IsPersistent == false)
                {
                    throw new InvalidOperationException(
                        $"A non-persistent settings cannot be saved, " +
                        $"it has been retrieved by either GetCombinedReadOnlySettings " +
                        $"and contains a combination of both persistent and session only settings or only from " +
                        $"GetSessionOnlySettings. Use GetSettings first to get the persistent values that can be stored.");
                }

                _database.GetCollection<T>().Upsert(value);

                // OnUpdated runs only after the upsert succeeded, still inside the lock.
                value.OnUpdated();
            }
        }

        public void RemoveSettings<T>() where T : ISettingsContainer
        {
            using var scope = _lockSettings.EnterScope();

            _database.DropCollection(typeof(T).Name);

            // Removing the cache entry makes the next GetSettings build a fresh default instead of
            // returning the old instance.
            lock (_settings)
            {
                _settings.Remove(typeof(T));
            }
        }

        public bool CheckIfSettingsExist<T>() where T : ISettingsContainer
        {
            using var scope = _lockSettings.EnterScope();

            return _database.CollectionExists(typeof(T).Name);
        }

        #region IDisposable Support

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Both fields are cleared, so later database calls meet null instead of a
                    // closed database.
                    _databaseDisposable?.Dispose();
                    _databaseDisposable = null;
                    _database = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }
}
