/*
 * Pushes recording input to subscribers as connection id and data model pairs, and passes
 * deletions and upserts of data models on to the record database given at construction.
 */
using System.Reactive.Subjects;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public class PendingRecordingInputService
    {
        /// <summary>
        /// Each entry stays in the queue only while AddDataModelToQueue hands it to subscribers, so
        /// the queue is empty between calls.
        /// </summary>
        private readonly Queue<(Guid? connectionId, BrameNiaDataModel dataModel)> pendingQueue = new();
        private readonly Subject<(Guid? connectionId, BrameNiaDataModel dataModel)> pendingInputSubject = new();

        public IObservable<(Guid? connectionId, BrameNiaDataModel dataModel)> PendingInputObservable => pendingInputSubject;

        private readonly IRecordDatabase recordDatabase;

        public PendingRecordingInputService(IRecordDatabase recordDatabase)
        {
            this.recordDatabase = recordDatabase;
        }

        public void AddDataModelToQueue(Guid? connectionId, BrameNiaDataModel dataModel)
        {
            pendingQueue.Enqueue((connectionId, dataModel));
            // Subject calls its observers synchronously, so every subscriber runs before the entry
            // is dequeued.
            pendingInputSubject.OnNext((connectionId, dataModel));
            pendingQueue.Dequeue();
        }

        public void DeleteRecording(BrameNiaDataModel dataModel)
        {
            var recording = recordDatabase.GetRecordingIndex(dataModel);
            recordDatabase.DeleteRecordingIndex(recording);
        }

        public Task UpsertDatabaseAsync(BrameNiaDataModel dataModel)
        {
            // Without a record database the upsert is skipped and an already completed task is
            // returned.
            if (recordDatabase != null)
            {
                return recordDatabase.UpsertDataModelAsync(dataModel);
            }
            else
            {
                return Task.CompletedTask;
            }
        }
    }
}
