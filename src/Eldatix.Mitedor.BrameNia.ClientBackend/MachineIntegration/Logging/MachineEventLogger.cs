/*
 * Keeps a LiteDB-backed log of machine actions and failures and reports each insert, update and
 * clear through observables. Constructing the logger resets entries left in progress and then
 * builds the observables, so that reset raises no notifications. LogActionRequestAsync first
 * stores an entry, then awaits the request and rewrites the same entry with its end time, result
 * and final status. The database is either handed in and left to the caller, or created,
 * password-protected and recovered from a backup here and then disposed with the logger.
 */
using LiteDB;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using System.Reactive.Disposables;
using Eldatix.Mitedor.Common;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging
{
    public class MachineEventLogger : IMachineEventLogger, IDisposable
    {
        public const string LogFileName = $"Log";

        private const string CollectionName = "MachineEventLog";

        /// <summary>
        /// Owned by this instance only when the storage-path constructor created it; the other
        /// constructor never disposes it.
        /// </summary>
        private readonly ILiteDatabase _database;
        private readonly CompositeDisposable _cleanup = new CompositeDisposable();
        private ILiteCollection<LogEntry> _LogEntryCollection = null;

        /// <summary>
        /// Delegate fields behind the observables: each subscription adds a handler, and invoking a
        /// field pushes the value synchronously on the calling thread.
        /// </summary>
        private Action<LogEntry> _NewLogEntry = null;
        private Action<LogEntry> _UpdatedLogEntry = null;
        private Action _LogCleared = null;

        public MachineEventLogger(ILiteDatabase database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));

            // Runs before the observables exist, so the updates it makes emit nothing.
            MaintainLogDatabase();

            NewLogEntry = Observable.FromEvent<LogEntry>(
                handler => _NewLogEntry += handler,
                handler => _NewLogEntry -= handler);

            UpdatedLogEntry = Observable.FromEvent<LogEntry>(
                handler => _UpdatedLogEntry += handler,
                handler => _UpdatedLogEntry -= handler);

            LogCleared = Observable.FromEvent(
                handler => _LogCleared += handler,
                handler => _LogCleared -= handler);
        }

        public MachineEventLogger(IStoragePathProvider storagePathProvider, ISystemInfoService systemIdService, Guid serviceId)
            : this(CreateDatabase(storagePathProvider.BasePath, systemIdService.GetSystemId(), serviceId))
        {
            // Only here is the database registered for disposal, because this instance created it.
            _cleanup.Add(_database);
        }

        private static ILiteDatabase CreateDatabase(string basePath, string passwordInput, Guid serviceId)
        {
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
                throw new ArgumentException("A path to an existing folder must be provided.", nameof(basePath));

            var machineLoggingPath = Path.Combine(basePath, "ExternalServices", "MachineManagerCpc1", serviceId.ToString());
            if (!Directory.Exists(machineLoggingPath))
                Directory.CreateDirectory(machineLoggingPath);

            // The password is 8 characters taken from offset 10 of the Base64 SHA-512 of the
            // system id plus a fixed suffix, so the same machine always reopens the same file.
            var password = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes($"{passwordInput}machinelog"))).Substring(10, 8);

            var connectionString = new ConnectionString
            {
                Filename = Path.Combine(machineLoggingPath, LogFileName),
                Upgrade = true,
                Password = password,
            };

            ILiteDatabase liteDatabase = null;
            try
            {
                // A successful open is followed by a fresh .bak copy, which becomes the recovery
                // source for a later failed start.
                liteDatabase = new LiteDatabase(connectionString, BsonMapperFactory.CreateDateAndTimeMapper());
                File.Copy(connectionString.Filename, connectionString.Filename + ".bak", true);
            }
            catch (Exception e1)
            {
                // Releases a half-opened database so its file can be overwritten by the copies
                // below.
                liteDatabase?.Dispose();
                if (Log.CheckLogLevel(LogLevel.Error))
                    Log.Write(LogLevel.Error, "Init of database for machine communication logging failed, will retry with .bak file. {0}", e1.Message);

                try
                {
                    // The unopenable file is kept as .crash before .bak replaces it; if either
                    // copy or the reopen throws, the catch below applies.
                    File.Copy(connectionString.Filename, connectionString.Filename + ".crash", true);
                    File.Copy(connectionString.Filename + ".bak", connectionString.Filename, true);
                    liteDatabase = new LiteDatabase(connectionString, BsonMapperFactory.CreateDateAndTimeMapper());
                }
                catch (Exception e2)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Init of database for machine communication logging with .bak file also failed. {0}", e2.Message);

                    // Last resort: the log is discarded and an empty database is created; an
                    // exception here reaches the caller.
                    File.Delete(connectionString.Filename);
                    liteDatabase = new LiteDatabase(connectionString, BsonMapperFactory.CreateDateAndTimeMapper());
                }
            }

            return liteDatabase;
        }

        /// <summary>
        /// Fetched lazily and cached; ObjectId auto ids let Insert assign an Id that later updates
        /// use to find the same document.
        /// </summary>
        private ILiteCollection<LogEntry> LogEntryCollection => _LogEntryCollection
            ??= _database.GetCollection<LogEntry>(CollectionName, BsonAutoId.ObjectId);

        public IObservable<LogEntry> NewLogEntry { get; }

        public IObservable<LogEntry> UpdatedLogEntry { get; }

        public IObservable<Unit> LogCleared { get; }

        public LogEntry GetLogEntry(ObjectId id)
        {
            try
            {
                // A missing id gives null, and so does any read error.
                return LogEntryCollection.FindById(id);
            }
            catch
            {
                return null;
            }
        }

        public IEnumerable<LogEntry> GetLogEntries(int order = Query.Ascending)
        {
            // Order is checked outside the try, so a bad value throws instead of yielding an empty
            // result.
            switch (order)
            {
                case Query.Ascending:
                case Query.Descending:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(order));
            }
            try
            {
                // Offset 0 and int.MaxValue as the limit make this return the whole collection.
                return LogEntryCollection.Find(Query.All(order), 0, int.MaxValue);
            }
            catch
            {
                return Array.Empty<LogEntry>();
            }
        }

        public IEnumerable<LogEntry> GetLogEntries(int offset, int count, int order = Query.Ascending)
        {
            switch (order)
            {
                case Query.Ascending:
                case Query.Descending:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(order));
            }

            try
            {
                // Paging comes straight from LiteDB: for example offset 20 and count 10 skip 20
                // entries in the chosen order and take up to 10.
                return LogEntryCollection.Find(Query.All(order), offset, count);
            }
            catch
            {
                return Array.Empty<LogEntry>();
            }
        }

        public int GetCount()
        {
            try
            {
                return LogEntryCollection.Count();
            }
            catch
            {
                return 0;
            }
        }

        public void Clear()
        {
            // Not guarded, so a delete failure propagates and no LogCleared is emitted.
            LogEntryCollection.DeleteAll();
            _LogCleared?.Invoke();
        }

        public async Task LogActionRequestAsync(IActionRequest request, ActionClass actionClass, ActionDirection direction, string unit = null)
        {
            // Rejected before the null check, so a BiDirectional call throws even with a null
            // request.
            if (direction == ActionDirection.BiDirectional)
                throw new ArgumentException("Invalid action direction.", nameof(direction));
            if (request == null)
                return;

            // ToMachine gives ActionSent, while FromMachine, the only other accepted direction,
            // gives ActionReceived.
            var eventType = ((direction == ActionDirection.ToMachine) ? EventType.ActionSent : EventType.ActionReceived);
            var logEntry = new LogEntry(eventType, actionClass, direction, request.ActionType, request.ActionValue, GetStatusFromActionRequest(request), unit);
            // The entry is inserted and announced with its status at send time, usually
            // InProgress, before the request completes.
            AddLogEntry(logEntry);

            // The same object is updated after completion; if the logger's database is gone by
            // then, Update throws from this task.
            await request.WaitAsync();
            logEntry.End = PreciseDateTime.UtcNow;
            logEntry.Result = request.Result;
            logEntry.Status = GetStatusFromActionRequest(request);
            UpdateLogEntry(logEntry);
        }

        public void LogChannelUnavailable(ActionClass actionClass, int actionType, int actionValue)
        {
            var logEntry = new LogEntry(EventType.ChannelUnavailable, actionClass, ActionDirection.ToMachine, actionType, actionValue, EventStatus.Failure);
            AddLogEntry(logEntry);
        }

        public void LogInvalidLicense(ActionClass actionClass, ActionDirection direction, int actionType, int actionValue)
        {
            var logEntry = new LogEntry(EventType.InvalidLicense, actionClass, direction, actionType, actionValue, EventStatus.Failure);
            AddLogEntry(logEntry);
        }

        internal void AddLogEntry(LogEntry logEntry)
        {
            LogEntryCollection.Insert(logEntry);
            _NewLogEntry?.Invoke(logEntry);
        }

        private void UpdateLogEntry(LogEntry logEntry)
        {
            // Update returns false when no document has this Id, and then no notification is sent.
            if (LogEntryCollection.Update(logEntry))
            {
                _UpdatedLogEntry?.Invoke(logEntry);
            }
        }

        private EventStatus GetStatusFromActionRequest(IActionRequest request)
        {
            // Pending states map to InProgress, and a completed request defers to its result; for
            // example Completed with Success gives Success, while any status not listed gives
            // NotSet.
            return request.Status switch
            {
                ActionRequestStatus.Requested or ActionRequestStatus.RequestSent or ActionRequestStatus.ResetSent => EventStatus.InProgress,
                ActionRequestStatus.Completed => GetStatusFromEndResult(request.Result),
                ActionRequestStatus.Canceled => EventStatus.Failure,
                _ => EventStatus.NotSet,
            };
        }

        private EventStatus GetStatusFromEndResult(ActionRequestResult result)
        {
            // Only Success maps to Success; any result not listed gives NotSet rather than
            // Failure.
            return result switch
            {
                ActionRequestResult.ActionTypeUnsupported or ActionRequestResult.ActionValueOutOfRange or ActionRequestResult.ActionNotAvailable => EventStatus.Failure,
                ActionRequestResult.Success => EventStatus.Success,
                _ => EventStatus.NotSet,
            };
        }

        private void MaintainLogDatabase()
        {
            // At construction, entries still InProgress can no longer receive their completion
            // update from this instance, so they become NotSet; ToList fixes the set before
            // updating rows.
            foreach (LogEntry logEntry in GetLogEntries(Query.Ascending).Where(e => e.Status == EventStatus.InProgress).ToList())
            {
                logEntry.Status = EventStatus.NotSet;
                UpdateLogEntry(logEntry);
            }
        }

        #region IDisposable Members

        private bool disposedValue;

        /// <summary>
        /// The flag makes repeated Dispose calls harmless, and the disposing check keeps managed
        /// cleanup off the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposes the database only when the storage-path constructor added it.
                    _cleanup.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
