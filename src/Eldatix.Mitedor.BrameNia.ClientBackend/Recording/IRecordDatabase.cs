/*
 * Exposes recording indexes and their previews in LiteDB, keyed by ObjectId. Counting and finding
 * accept a BsonExpression, a Query, a LINQ expression or a date range, and finds page with offset
 * 0 and count int.MaxValue by default. Previews are included unless includePreviews is false. Data
 * models are upserted asynchronously, also from a remote file with a callback on the index.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LiteDB;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public interface IRecordDatabase
{
    /// <summary>
    /// A settable delegate property rather than an event, so assigning it with = replaces every
    /// existing handler and any holder can invoke it.
    /// </summary>
    public EventHandler? RecordingsChanged { get; set; }

    int CountRecords();

    int CountRecords(BsonExpression predicate);

    int CountRecords(Query query);

    int CountRecords(Expression<Func<RecordingIndex, bool>> predicate);

    int CountRecords(DateTime start, DateTime end);

    RecordingIndex GetRecordingIndex(ObjectId id, bool includePreview = true);

    RecordingIndex GetRecordingIndex(BrameNiaDataModel dataModel);

    IEnumerable<RecordingIndex> GetRecordingIndexes(int offset, int count, int order = Query.Ascending, bool includePreviews = true);

    IEnumerable<RecordingIndex> GetRecordingIndexes(int order = Query.Ascending, bool includePreviews = true);

    bool Contains(BrameNiaDataModel dataModel);

    IEnumerable<RecordingIndex> Find(BsonExpression predicate, int offset = 0, int count = int.MaxValue, bool includePreviews = true);

    IEnumerable<RecordingIndex> Find(Query query, int offset = 0, int count = int.MaxValue, bool includePreviews = true);

    IEnumerable<RecordingIndex> Find(Expression<Func<RecordingIndex, bool>> predicate, int offset = 0, int count = int.MaxValue, bool includePreviews = true);

    IEnumerable<RecordingIndex> FilterByDateTime(DateTime start, DateTime end, int offset = 0, int count = int.MaxValue, bool includePreviews = true);

    ILiteQueryable<RecordingIndex> GetQuery(bool includePreviews = true);

    bool DeleteRecordingIndex(RecordingIndex index);

    Task UpsertDataModelAsync(BrameNiaDataModel dataModel);

    Task UpsertFromRemoteAsync(Guid cutId, string localFilePath, Action<RecordingIndex> remoteMetadata, bool generatePreview = false);

    RecordingPreview GetPreview(ObjectId id);

    bool SavePreview(RecordingPreview preview);

    bool DeletePreview(ObjectId id);
}
