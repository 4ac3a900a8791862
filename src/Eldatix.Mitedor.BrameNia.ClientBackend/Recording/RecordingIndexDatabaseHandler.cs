/*
 * Keeps a LiteDB index of recordings: one RecordingIndex document per recording, unique by CutId,
 * plus an optional RecordingPreview in a second collection. The handler either opens its own
 * password-protected database file or uses a database the caller passes in. The upsert methods
 * find an existing entry by CutId and copy metadata onto it, either from a data model or through a
 * caller callback. They then ask the injected generator for a preview, save the preview and then
 * the index, and raise RecordingsChanged. Read methods are thin wrappers that choose whether to
 * load previews. Date filters convert local bounds to UTC, and disposal closes only a database
 * this class opened itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LiteDB;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

/// <summary>
/// Two constructors decide ownership: the storage-path one creates and later disposes its database,
/// the injected one leaves disposal to the caller.
/// </summary>
public class RecordingIndexDatabaseHandler : IDisposable, IRecordDatabase
{
    /// <summary>
    /// Used only by GenerateAndSavePreviewAsync, so every preview passes through this one
    /// generator.
    /// </summary>
    private readonly IRecordPreviewGenerator previewGenerator;
    private const string RecordingIndexCollectionName = "RecordingIndexes";
    /// <summary>
    /// Public so other code can reach the preview documents by collection name.
    /// </summary>
    public const string PreviewCollectionName = "Previews";

    /// <summary>
    /// Holds only the database created in InitializeDatabase; an injected database is never added
    /// here.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new CompositeDisposable();
    /// <summary>
    /// Set by either constructor before InitializeCollections runs, because the lazy collection
    /// properties read it.
    /// </summary>
    private LiteDB.ILiteDatabase _database;
    private LiteDB.ILiteCollection<RecordingIndex> _RecordingIndexCollection;
    private LiteDB.ILiteCollection<RecordingPreview> _PreviewCollection;

    /// <summary>
    /// Derives the password and opens the file first, then ensures indexes; reversing the two calls
    /// would touch a null database.
    /// </summary>
    public RecordingIndexDatabaseHandler(IStoragePathProvider storagePathProvider, ISystemInfoService systemInfoService, IRecordPreviewGenerator previewGenerator)
    {
        ArgumentNullException.ThrowIfNull(storagePathProvider);
        ArgumentNullException.ThrowIfNull(systemInfoService);

        this.previewGenerator = previewGenerator ?? throw new ArgumentNullException(nameof(previewGenerator));

        InitializeDatabase(systemInfoService, storagePathProvider);
        InitializeCollections();
    }

    /// <summary>
    /// The injected database is not added to _cleanup, so Dispose leaves it open and the caller
    /// must close it.
    /// </summary>
    public RecordingIndexDatabaseHandler(ILiteDatabase database, IRecordPreviewGenerator previewGenerator)
    {
        this.previewGenerator = previewGenerator ?? throw new ArgumentNullException(nameof(previewGenerator));
        _database = database ?? throw new ArgumentNullException(nameof(database));

        InitializeCollections();
    }

    /// <summary>
    /// Raised synchronously after every index save and after each successful delete; being a
    /// settable property, assigning it replaces all earlier handlers.
    /// </summary>
    public EventHandler RecordingsChanged { get; set; }

    /// <summary>
    /// Created on first use; BsonAutoId.ObjectId makes LiteDB assign a new ObjectId to documents
    /// inserted with a null Id.
    /// </summary>
    private LiteDB.ILiteCollection<RecordingIndex> RecordingIndexCollection => _RecordingIndexCollection ?? (_RecordingIndexCollection = _database.GetCollection<RecordingIndex>(RecordingIndexCollectionName, BsonAutoId.ObjectId));
    private LiteDB.ILiteCollection<RecordingPreview> PreviewCollection => _PreviewCollection ?? (_PreviewCollection = _database.GetCollection<RecordingPreview>(PreviewCollectionName, BsonAutoId.ObjectId));

    private void InitializeDatabase(ISystemInfoService systemInfoService, IStoragePathProvider storagePathProvider)
    {
        // The password depends only on the system id, so the same machine reopens the file on
        // every run, while a different system id yields a different password.
        byte[] secretHash = SHA512.HashData(Encoding.UTF8.GetBytes(systemInfoService.GetSystemId() + "cpridb"));
        // SHA-512 gives 64 bytes, which encode to 88 Base64 characters; characters 10 through 17
        // form the 8-character password.
        string secret = Convert.ToBase64String(secretHash).Substring(10,8);

        // Upgrade = true lets LiteDB convert an older file format when it opens the file.
        ConnectionString connectionstring = new ConnectionString()
        {
            Filename = storagePathProvider.GetPathForFile("RecordedCuts"),
            Upgrade = true,
            Password = secret
        };

        // The custom mapper controls how date and time values are stored, and the UTC conversions
        // in the date filters assume it.
        _database = new LiteDatabase(connectionstring, BsonMapperFactory.CreateDateAndTimeMapper());
        _cleanup.Add(_database);
    }

    /// <summary>
    /// EnsureIndex does nothing if the index already exists, so calling this on every construction
    /// is harmless.
    /// </summary>
    private void InitializeCollections()
    {
        // CutId is unique, so inserting a second document with the same CutId fails; the upsert
        // methods look up by CutId first to update rather than insert.
        RecordingIndexCollection.EnsureIndex(x => x.CutId, true);
        RecordingIndexCollection.EnsureIndex(x => x.Name, false);
        RecordingIndexCollection.EnsureIndex(x => x.CreationTime, false);
        RecordingIndexCollection.EnsureIndex(x => x.PartNumber, false);
        RecordingIndexCollection.EnsureIndex(x => x.ComponentName, false);
        RecordingIndexCollection.EnsureIndex(x => x.OperationId, false);
    }

    #region Count

    public int CountRecords()
    {
        return RecordingIndexCollection.Count();
    }

    public int CountRecords(LiteDB.BsonExpression predicate)
    {
        return RecordingIndexCollection.Count(predicate);
    }

    public int CountRecords(LiteDB.Query query)
    {
        return RecordingIndexCollection.Count(query);
    }

    public int CountRecords(Expression<Func<RecordingIndex, bool>> predicate)
    {
        return RecordingIndexCollection.Count(predicate);
    }

    /// <summary>
    /// Counts all records within the specified date range
    /// </summary>
    /// <param name="start">Start date (inclusive, local time)</param>
    /// <param name="end">End date (inclusive, local time)</param>
    /// <returns>Number of records within the date range</returns>
    public int CountRecords(DateTime start, DateTime end)
    {
        // Convert to UTC for querying (LiteDB stores as UTC)
        var utcStart = start.ToUniversalTime();
        var utcEnd = end.ToUniversalTime();

        // Records without a CreationTime are never counted, and both bounds are inclusive; for
        // example, 08:00 to 09:00 local at UTC+2 matches 06:00 to 07:00 UTC stored times.
        return CountRecords(r =>
            r.CreationTime.HasValue && 
            r.CreationTime.Value >= utcStart && 
            r.CreationTime.Value <= utcEnd);
    }

    #endregion

    #region Access

    /// <summary>
    /// A null id returns null rather than throwing; the flag chooses whether LiteDB also loads the
    /// Preview.
    /// </summary>
    public RecordingIndex GetRecordingIndex(ObjectId id, bool includePreview = true)
    {
        if (id == null)
        {
            return null;
        }

        if (includePreview)
        {
            if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Get recording index with preview: {0}", id.Pid);

            return RecordingIndexCollection.Include(r => r.Preview).FindById(id);
        }
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Get recording index: {0}", id.Pid);

        return RecordingIndexCollection.FindById(id);
    }

    public RecordingIndex GetRecordingIndex(BrameNiaDataModel dataModel)
    {
        if (dataModel == null)
        {
            return null;
        }

        // Loads every record with its preview and matches CutId in memory, returning null when
        // none matches, so the cost grows with the collection size.
        List<RecordingIndex> indexes = RecordingIndexCollection.Include(x => x.Preview).FindAll().ToList();

        return indexes.Find(x => x.CutId == dataModel.Id);
    }

    /// <summary>
    /// Query.All orders by the document _id, skips offset records and returns at most count; for
    /// example, offset 20 with count 10 yields the 21st to 30th records in that order.
    /// </summary>
    public IEnumerable<RecordingIndex> GetRecordingIndexes(int offset, int count, int order = Query.Ascending, bool includePreviews = true)
    {
        if (includePreviews)
        {
            List<RecordingIndex> list = RecordingIndexCollection.Include(r => r.Preview).Find(Query.All(order), offset, count).ToList();

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Get recording indexes with preview (count): {0}", list.Count);

            return list ?? new List<RecordingIndex>();
        }
        else
        {
            List<RecordingIndex> list = RecordingIndexCollection.Find(Query.All(order), offset, count).ToList();

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Get recording indexes (count): {0}", list.Count);

            return list ?? new List<RecordingIndex>();
        }
    }

    public IEnumerable<RecordingIndex> GetRecordingIndexes(int order = Query.Ascending, bool includePreviews = true)
    {
        // Int32.MaxValue as count means no limit, so every record is returned.
        return GetRecordingIndexes(0, Int32.MaxValue, order, includePreviews);
    }

    public bool Contains(BrameNiaDataModel dataModel)
    {
        ArgumentNullException.ThrowIfNull(dataModel);

        // Both CutId and Path must match, so an entry whose file path has changed counts as
        // absent.
        int count = RecordingIndexCollection.Count(r => r.CutId == dataModel.Id && r.Path == dataModel.FilePath);
        return count > 0;
    }

    /// <summary>
    /// Results are returned as LiteDB produces them, without ToList, so the query runs when the
    /// caller enumerates them.
    /// </summary>
    public IEnumerable<RecordingIndex> Find(BsonExpression predicate, int offset = 0, int count = Int32.MaxValue, bool includePreviews = true)
    {
        if (includePreviews)
        {
            return RecordingIndexCollection.Include(r => r.Preview).Find(predicate, offset, count);
        }
        return RecordingIndexCollection.Find(predicate, offset, count);
    }

    public IEnumerable<RecordingIndex> Find(Query query, int offset = 0, int count = Int32.MaxValue, bool includePreviews = true)
    {
        if (includePreviews)
        {
            return RecordingIndexCollection.Include(r => r.Preview).Find(query, offset, count);
        }
        return RecordingIndexCollection.Find(query, offset, count);
    }

    public IEnumerable<RecordingIndex> Find(Expression<Func<RecordingIndex, bool>> predicate, int offset = 0, int count = Int32.MaxValue, bool includePreviews = true)
    {
        if (includePreviews)
        {
            return RecordingIndexCollection.Include(r => r.Preview).Find(predicate, offset, count);
        }
        return RecordingIndexCollection.Find(predicate, offset, count);
    }

    /// <summary>
    /// Gets all recordings from the index within the specified date range
    /// </summary>
    /// <param name="start">Start date (inclusive, local time)</param>
    /// <param name="end">End date (inclusive, local time)</param>
    /// <param name="offset">Number of records to skip</param>
    /// <param name="count">Maximum number of records to return</param>
    /// <param name="includePreviews">Whether to include preview data</param>
    /// <returns>Collection of RecordingIndex matching date range</returns>
    public IEnumerable<RecordingIndex> FilterByDateTime(DateTime start, DateTime end, int offset = 0, int count = int.MaxValue, bool includePreviews = true)
    {
        // Convert to UTC for querying (LiteDB stores as UTC)
        var utcStart = start.ToUniversalTime();
        var utcEnd = end.ToUniversalTime();

        // Uses the same null and inclusive-bound rules as the date CountRecords, passing the
        // paging and preview options through to Find.
        return Find(r => 
            r.CreationTime.HasValue && 
            r.CreationTime.Value >= utcStart && 
            r.CreationTime.Value <= utcEnd,
            offset,
            count,
            includePreviews);
    }

    /// <summary>
    /// Gives callers a LiteDB queryable to add their own filters, ordering and paging; the flag
    /// only decides whether Preview is included.
    /// </summary>
    public LiteDB.ILiteQueryable<RecordingIndex> GetQuery(bool includePreviews = true)
    {
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Get recording query: WithPreview: {0}", includePreviews);

        if (includePreviews)
        {
            return RecordingIndexCollection.Include(r => r.Preview).Query();
        }

        return RecordingIndexCollection.Query();
    }

    #endregion


    #region Update

    /// <summary>
    /// Upsert inserts when the Id is null or unknown and updates otherwise; the event fires in both
    /// cases, whatever result is returned.
    /// </summary>
    private bool SaveRecordingIndex(RecordingIndex index)
    {
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Saving recording index: {0}", index.Path);

        bool result = RecordingIndexCollection.Upsert(index);
        RecordingsChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public bool DeleteRecordingIndex(RecordingIndex index)
    {
        if (index == null)
        {
            return false;
        }

        // Re-reads the stored entry so the preview that is actually stored is deleted, not
        // whatever Preview the caller's object carries.
        RecordingIndex originalIndex = GetRecordingIndex(index.Id, true);
        if (originalIndex?.Preview?.Id != null)
        {
            DeletePreview(originalIndex.Preview.Id);
        }

        // The preview is removed before the index record, and the event fires only when the record
        // delete succeeded.
        bool recordResult = RecordingIndexCollection.Delete(index.Id);
        if (recordResult)
        {
            RecordingsChanged?.Invoke(this, EventArgs.Empty);
        }

        return recordResult;
    }

    public async Task UpsertDataModelAsync(BrameNiaDataModel dataModel)
    {
        if (dataModel == null)
        {
            return;
        }

        // Same in-memory CutId lookup as GetRecordingIndex; an existing entry keeps its Id and
        // Preview so the save becomes an update.
        List<RecordingIndex> indexes = RecordingIndexCollection.Include(x => x.Preview).FindAll().ToList();

        RecordingIndex item = indexes.Find(x => x.CutId == dataModel.Id);
        if (item == null)
        {
            item = new RecordingIndex();
        }

        // Every field is overwritten from the data model, including with nulls; Process and Tool
        // must be non-null or these lines throw.
        item.CutId = dataModel.Id;
        item.Path = dataModel.FilePath;
        item.Name = dataModel.Name;
        item.Tags = dataModel.Tags;
        item.CreationTime = dataModel.CreationTime;
        item.PartNumber = dataModel.Process.PartNumber;
        item.ComponentName = dataModel.Process.ComponentName;
        item.PartSerialNumber = dataModel.Process.PartSerialNumber;
        item.OperationId = dataModel.Process.OperationId;
        item.BatchNumber = dataModel.Process.BatchNumber;

        item.ToolSerialNumber = dataModel.Tool.SerialNumber;
        item.ToolName = dataModel.Tool.ToolName;

        item.CncToolId = dataModel.Process.CustomerToolId;

        item.IsReference = dataModel.IsReference;
        item.PurposeId = dataModel.PurposeId;
        item.ReferenceDataModelId = dataModel.ReferenceDataModelId;
        item.CustomerToolName = dataModel.Process.CustomerToolName;
        item.CustomerHolderName = dataModel.Process.CustomerHolderName;
        item.ToolOverhangMm = dataModel.Process.ToolOverhangMm;
        item.ToolDiameterMm = dataModel.Process.ToolDiameterMm;
        item.MachineName = dataModel.Process.MachineName;

        // Duration is set only when both times exist; for example, a start of 10:00:00 and an end
        // of 10:02:30 give 00:02:30. Otherwise an existing entry keeps its old duration.
        if (dataModel.Process.StartTime != null && dataModel.Process.EndTime != null)
        {
            item.Duration = dataModel.Process.EndTime.Value - dataModel.Process.StartTime.Value;
        }

        // Previews are made only for machining-process recordings or data models with no purpose;
        // other purposes keep whatever preview the entry already had.
        if (dataModel.PurposeId == Guid.Parse(BrameNiaDataModelPurposeIds.MachiningProcessRecordingGuid) || dataModel.PurposeId == null)
        {
            if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Creating preview for data model: {0}", dataModel?.ShortFileName);

            try
            {
                // Passing the old preview Id makes the save replace that preview document instead
                // of adding a second one.
                item.Preview = await GenerateAndSavePreviewAsync(dataModel, item.Preview?.Id);
            }
            catch (Exception ex)
            {
                // A failed preview is only logged: the assignment is skipped, so the entry keeps
                // its earlier preview and is still saved below.
                if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Generating preview failed for data model {0}. {1}", dataModel?.ShortFileName, ex.Message);
            }
        }

        SaveRecordingIndex(item);
    }

    /// <summary>
    /// Upserts an index entry for a recording that is stored remotely (CoroHub).
    /// Uses CutId as the stable identifier instead of a local file path.
    /// </summary>
    public async Task UpsertFromRemoteAsync(Guid cutId, string localFilePath, Action<RecordingIndex> remoteMetadata, bool generatePreview = false)
    {
        // cutId is a Guid value and cannot be null, so only the reference arguments are checked.
        ArgumentNullException.ThrowIfNull(localFilePath);
        ArgumentNullException.ThrowIfNull(remoteMetadata);

        if (Log.CheckLogLevel(LogLevel.Information))
            Log.Write(LogLevel.Information, "Upserting from remote: CutId={0}, Path={1}", cutId, localFilePath);

        List<RecordingIndex> indexes = RecordingIndexCollection.Include(x => x.Preview).FindAll().ToList();

        RecordingIndex item = indexes.Find(x => x.CutId == cutId);
        if (item == null)
        {
            item = new RecordingIndex
            {
                CutId = cutId,
            };
        }

        // Path is set before the callback runs, so the callback can read it or overwrite it.
        item.Path = localFilePath;

        // populate remote metadata
        remoteMetadata(item);

        if (generatePreview)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Generating preview for remote recording: {0}", localFilePath);

            try
            {
                // The preview needs the full data model, so the local file is read; a null result
                // skips the preview without an error.
                BrameNiaDataModel dataModel = await CutFileOperations.ReadAllFromFileAsync(localFilePath);
                if (dataModel != null)
                {
                    item.Preview = await GenerateAndSavePreviewAsync(dataModel, item.Preview?.Id);
                }
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Generating preview failed for remote recording {0}. {1}", localFilePath, ex.Message);
            }
        }

        SaveRecordingIndex(item);
    }

    #endregion


    #region Preview

    /// <summary>
    /// Passes the id straight to FindById and logs its Increment, so callers must pass a non-null
    /// id.
    /// </summary>
    public RecordingPreview GetPreview(ObjectId id)
    {
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Get preview from database: {0}", id.Increment);

        return PreviewCollection.FindById(id);
    }

    /// <summary>
    /// Upsert inserts a preview with a null Id under a new ObjectId and replaces one whose Id
    /// already exists.
    /// </summary>
    public bool SavePreview(RecordingPreview preview)
    {
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Save preview to database: {0}", preview.Id?.Increment);

        return PreviewCollection.Upsert(preview);
    }

    public bool DeletePreview(ObjectId id)
    {
        return PreviewCollection.Delete(id);
    }

    /// <summary>
    /// Saves the preview before returning it, so the caller's index always points at a stored
    /// document; generator exceptions propagate to the calling upsert, which logs them.
    /// </summary>
    private async Task<RecordingPreview> GenerateAndSavePreviewAsync(BrameNiaDataModel dataModel, ObjectId existingId = null)
    {
        RecordingPreview preview = new RecordingPreview
        {
            Id = existingId,
            PreviewSeries = await previewGenerator.GeneratePreviewSeriesAsync(dataModel),            
        };

        SavePreview(preview);

        return preview;
    }
    #endregion

    #region IDisposable Support

    /// <summary>
    /// Lets Dispose run any number of times while releasing resources only once.
    /// </summary>
    private bool isDisposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Disposing _cleanup closes the self-opened database; afterwards the collections must
            // not be used.
            _cleanup.Dispose();
        }

        isDisposed = true;
    }

    #endregion
}
